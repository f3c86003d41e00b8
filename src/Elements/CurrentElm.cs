/*
 * Drives a set current into the circuit by stamping one current source from post 0 to post 1. It
 * records that same value as its current, which the dots, power readout and scope use. The symbol
 * is a circle with an arrow pointing toward post 1.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A current source driving its current out of post 1, back in at post 0.
	/// </summary>
	public class CurrentElm : CircuitElm
	{
		double _currentValue;
		Polygon _arrow;
		CircuitPoint _arrowTail;

		/// <summary>
		/// Saved field: the current (A).
		/// </summary>
		public CurrentElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_currentValue = st.NextDouble(0.01);
		}

		public override int GetTypeId() { return 'i'; }

		public override string dump()
		{
			return base.dump() + " " + DV(_currentValue);
		}

		public override void stamp()
		{
			// The current is set here, since the source forces it and the solution does not change
			// it.
			current = _currentValue;
			Circuit.stampCurrentSource(nodes[0], nodes[1], _currentValue);
		}

		/// <summary>
		/// This is post 1 minus post 0, the reverse of the usual order.
		/// </summary>
		public override double getVoltageDiff() { return volts[1] - volts[0]; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(26);
			_arrowTail = interpPoint(lead1, lead2, 0.25);
			var tip = interpPoint(lead1, lead2, 0.75);
			// The shaft runs from a quarter to the middle of the leads, and the head's tip is at
			// three quarters. The head's base is 12 pixels wide at 0.45.
			_arrow = createPolygon(tip, interpPoint(lead1, lead2, 0.45, 6), interpPoint(lead1, lead2, 0.45, -6));
			setBbox(point1, point2, 13);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			var c = interpPoint(lead1, lead2, 0.5);
			setVoltageColor(g, (volts[0] + volts[1]) / 2);
			g.DrawOval(c.X - 13, c.Y - 13, 26, 26, 3);
			drawThickLine(g, _arrowTail, c);
			g.FillPolygon(_arrow);
			if (Circuit.ShowValues)
				drawValues(g, getShortUnitText(_currentValue, "A"), 20);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Current Source";
			getBasicInfo(arr);
			arr[3] = "P = " + getUnitText(getPower(), "W");
		}

		/// <summary>
		/// Scope 1 shows current, 2 voltage and 3 power.
		/// </summary>
		public override bool CanScope(int n) { return n >= 1 && n <= 3; }

		public override double getScopeValue(int n)
		{
			if (n == 1)
				return current;
			if (n == 2)
				return getVoltageDiff();
			if (n == 3)
				return getPower();
			return 0;
		}

		public override EditInfo getEditInfo(int n)
		{
			return n == 0 ? new EditInfo("Current (A)", _currentValue) : null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Any value, including zero or negative, is accepted; only stamp passes it on to the
			// circuit.
			if (n == 0)
				_currentValue = ei.Value;
		}
	}
}
