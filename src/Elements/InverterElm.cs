using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A logic inverter from point1 (input, post 0) to point2 (output, post 1). The output is driven
	/// through a voltage source to 5 V while the input reads low (2.5 V or less) and to 0 V while it
	/// reads high. Its one saved field is the output's slew rate in V/ns (the palette's "2"): the
	/// output moves towards its new level by at most that much per nanosecond of simulated time.
	/// </summary>
	public class InverterElm : CircuitElm
	{
		double slewRate;
		double lastOutputVoltage;
		Polygon gatePoly;
		CircuitPoint pcircle;

		public override string DescriptionText { get { return "Logic gate whose output is the opposite of its input."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Inverter_(logic_gate)"; } }

		public InverterElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			slewRate = st.NextDouble(.5);
		}

		public override int GetTypeId() { return 'I'; }

		public override string dump()
		{
			return base.dump() + " " + DV(slewRate);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			const int hs = 16;
			int ww = 24;
			if (ww > dn / 2)
				ww = (int)(dn / 2);
			calcLeads(ww * 2);
			var tip = interpPoint(lead1, lead2, 1 - 12 / (2.0 * ww));
			var triPoints = newPointArray(3);
			interpPoint2(lead1, tip, triPoints[0], triPoints[1], 0, hs);
			triPoints[2] = tip;
			gatePoly = createPolygon(triPoints);
			pcircle = interpPoint(lead1, lead2, 1 - 6 / (2.0 * ww));
			setBbox(point1, point2, hs);
		}

		public override int getVoltageSourceCount() { return 1; }

		public override bool getConnection(int n1, int n2) { return false; }

		public override bool hasGroundConnection(int n1) { return n1 == 1; }

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			lastOutputVoltage = 0;
		}

		public override void stamp()
		{
			Circuit.stampVoltageSource(0, nodes[1], voltSource);
		}

		public override void startIteration()
		{
			lastOutputVoltage = volts[1];
		}

		public override void doStep()
		{
			double v = volts[0] > 2.5 ? 0 : 5;
			double maxStep = slewRate * 1e9 * Circuit.SimTimeStep;
			v = Math.Max(Math.Min(v, lastOutputVoltage + maxStep), lastOutputVoltage - maxStep);
			Circuit.updateVoltageSource(0, nodes[1], voltSource, v);
		}

		public override double getVoltageDiff() { return volts[1]; }

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			SetElementFillColor(g);
			g.FillPolygon(gatePoly);
			SetElementColor(g);
			g.DrawPolygon(gatePoly, 2);
			g.DrawOval(pcircle.X - 5, pcircle.Y - 5, 10, 10, 2);
			updateDotCount();
			drawDots(g, lead2, point2, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Inverter";
			arr[1] = "Vi = " + getVoltageText(volts[0]);
			arr[2] = "Vo = " + getVoltageText(volts[1]);
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return volts[n - 1];
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n != 0)
				return null;
			var ei = new EditInfo("Slew Rate (V/ns)", slewRate);
			ei.SetDimensionless();
			return ei;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				slewRate = ei.Value;
		}
	}
}
