/*
 * Gives GateElm an OR body outline and an output that is true when any input is true; with no
 * inputs it is false.
 */
namespace Circuit.Elements
{
	public class OrGateElm : GateElm
	{
		public override string DescriptionText { get { return "Logic gate which implements logical disjunction."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Or_gate"; } }

		public OrGateElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		protected override string getGateName() { return "OR Gate"; }

		/// <summary>
		/// The curved OR body: a concave back and two arcs meeting at the output tip.
		/// </summary>
		public override void UpdatePoints()
		{
			base.UpdatePoints();
			// Points 0 to 15 run along one side toward the tip, 16 is the tip, 17 to 32 run back
			// along the other side, and 33 to 37 trace the back curve that closes the outline.
			var poly = newPointArray(38);
			for (int i = 0; i != 16; i++)
			{
				// At i = 0 the arc point sits halfway along at the full half-height hs2; at i = 15
				// it is 31/32 of the way along at 1 - (15/16)², about 0.12 of hs2.
				double a = i / 16.0;
				double b = 1 - a * a;
				interpPoint2(lead1, lead2, poly[i], poly[32 - i], .5 + a / 2, b * hs2);
			}
			double ww2 = (ww == 0) ? dn * 2 : ww * 2;
			for (int i = 0; i != 5; i++)
			{
				// a steps through -1, -0.5, 0, 0.5, 1, giving b = -2, 1, 2, 1, -2, so the back
				// bows furthest along the leads at its centre, by b / ww2 of the length.
				double a = (i - 2) / 2.0;
				double b = 4 * (1 - a * a) - 2;
				interpPoint(lead1, lead2, poly[33 + i], b / ww2, a * hs2);
			}
			// Copied before lead2 is moved below, so the tip stays on the body while the output
			// lead starts past the bubble.
			poly[16] = new CircuitPoint(lead2);
			if (isInverting())
			{
				pcircle = interpPoint(point1, point2, .5 + (ww + 6) / dn);
				lead2 = interpPoint(point1, point2, .5 + (ww + 12) / dn);
			}
			gatePoly = createPolygon(poly);
		}

		protected override bool calcFunction()
		{
			bool f = false;
			for (int i = 0; i != inputCount; i++)
				f |= getInput(i);
			return f;
		}

		public override int GetTypeId() { return 152; }
	}
}
