/*
 * Wraps a Diode, which does the junction maths. The constructor reads the forward drop, and setup
 * copies it and zvoltage into the Diode. zvoltage stays 0 here, so there is no breakdown unless a
 * subclass sets it. stamp marks both nodes nonlinear. Each doStep passes the anode-minus-cathode
 * voltage to the Diode, which stamps its linearised model, and calculateCurrent asks it for the
 * current at the solved voltage.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Anode at point1, cathode at point2. The forward drop is the voltage at which the diode
	/// carries 10 mA.
	/// </summary>
	public class DiodeElm : CircuitElm
	{
		/// <summary>
		/// Half the height of the triangle and of the cathode bar, in pixels.
		/// </summary>
		protected const int hs = 8;

		protected Diode diode;
		protected double fwdrop, zvoltage;
		protected Polygon poly;
		protected CircuitPoint[] cathode;

		public override string DescriptionText
		{
			get { return "Semiconductor that lets current flow from anode to cathode only."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Diode"; }
		}

		public DiodeElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			diode = new Diode(sim);
			fwdrop = st.NextDouble(getDefaultDrop());
			// setup must follow the read, because the Diode keeps its own copies of the drop and
			// zvoltage.
			setup();
		}

		/// <summary>
		/// Used when the saved line has no drop. It is virtual so subclasses can give their own
		/// default.
		/// </summary>
		protected virtual double getDefaultDrop() { return 0.7; }

		protected void setup()
		{
			diode.setup(fwdrop, zvoltage);
		}

		public override int GetTypeId() { return 'd'; }

		public override string dump()
		{
			return base.dump() + " " + DV(fwdrop);
		}

		public override bool nonLinear() { return true; }

		public override void reset()
		{
			base.reset();
			diode.reset();
		}

		public override void stamp()
		{
			diode.stamp(nodes[0], nodes[1]);
		}

		public override void doStep()
		{
			diode.doStep(volts[0] - volts[1]);
		}

		public override void calculateCurrent()
		{
			current = diode.calculateCurrent(volts[0] - volts[1]);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(16);
			cathode = newPointArray(2);
			interpPoint2(lead1, lead2, cathode[0], cathode[1], 1, hs);
			// The triangle's base stands at lead1, and its tip at lead2 meets the cathode bar.
			poly = createPolygon(interpPoint(lead1, lead2, 0, hs), interpPoint(lead1, lead2, 0, -hs), lead2);
			setBbox(point1, point2, hs);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			drawDiode(g);
			doDots(g);
			drawPosts(g);
		}

		protected void drawDiode(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			g.FillPolygon(poly);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, cathode[0], cathode[1]);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Diode";
			getBasicInfo(arr);
			arr[3] = "P = " + getUnitText(getPower(), "W");
			arr[4] = "Vf = " + getVoltageText(fwdrop);
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? getCurrent() : getVoltageDiff();
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Fwd Voltage @ 10 mA", fwdrop);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Values of zero or less are ignored. setup pushes an accepted value into the Diode.
			if (n == 0 && ei.Value > 0)
			{
				fwdrop = ei.Value;
				setup();
			}
		}
	}
}
