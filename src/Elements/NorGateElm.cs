/*
 * Defines the NOR gate as an OR gate whose output is inverted, with its own description, reference
 * link, display name and type id 153.
 */
using System;
using System.Text;
using CrossGraphics;

namespace Circuit.Elements
{
	public class NorGateElm : OrGateElm
	{
	    public override string DescriptionText { get { return "Logic gate which is the opposite of the digital OR gate."; } }
	    public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Nor_gate"; } }

	    public NorGateElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base(sim, xa, ya, xb, yb, f, st)
		{
		}
		protected override String getGateName() { return "NOR Gate"; }
		/// <summary>
		/// Returning true makes the inherited OR gate logic invert its output.
		/// </summary>
		protected override bool isInverting() { return true; }
		public override int GetTypeId() { return 153; }
	}
}
