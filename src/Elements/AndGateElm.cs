/*
 * Draws and evaluates an AND gate on the shared gate base: the outline is a flat back joined to a
 * rounded front, and the output is true only when every input is true.
 */
using System;

namespace Circuit.Elements
{
	public class AndGateElm : GateElm 
	{
		public override string DescriptionText
		{
			get
			{
				return "Logic gate which implements logical conjunction.";
			}
		}

		public override string WikipediaUrl
		{
			get
			{
				return "http://en.wikipedia.org/wiki/And_gate";
			}
		}

		public AndGateElm (CirSim sim, int xa, int ya, int xb, int yb, int f,
					   StringTokenizer st) 
			: base(sim, xa, ya, xb, yb, f, st) 
		{
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();

			// Points 0 and 22 sit at the back, 1 to 10 and 12 to 21 trace the curved front, and 11
			// is the output tip.
			var poly = newPointArray(23);

			interpPoint2(lead1, lead2, poly[0], poly[22], 0, hs2);
			int i;
			for (i = 0; i != 10; i++)
			{
				double f1 = i * .1;
				// The offset follows a circle. At i=0 the point sits at fraction .5 with the full
				// width hs2, and at i=9 it sits at fraction .95 with about 0.44 of hs2.
				double g1 = Math.Sqrt(1 - f1 * f1);
				interpPoint2(lead1, lead2, poly[i + 1], poly[21 - i], .5 + f1 / 2, g1 * hs2);
			}

			poly[11] = new CircuitPoint(lead2);

			// if inverting, set position of small circle and move the output lead
			if (isInverting())
			{
				pcircle = interpPoint(point1, point2, .5 + (ww + 6) / dn);
				lead2 = interpPoint(point1, point2, .5 + (ww + 12) / dn);
			}

			gatePoly = createPolygon(poly);
		}

		protected override string getGateName() { return "AND Gate"; }
		protected override bool calcFunction()
		{
			// Starting from true means zero inputs give a true result.
			var f = true;
			for (var i = 0; i != inputCount; i++)
			{
				f &= getInput(i);
			}
			return f;
		}

		public override int GetTypeId()
		{
			return (int)ElementType.AndGate;
		}
	}
}
