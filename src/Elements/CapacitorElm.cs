using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A capacitor, integrated by the trapezoidal rule: each step it is a conductance 2C/dt in
	/// parallel with a current source carrying over the last step's voltage and current. The
	/// voltage is saved, so a circuit reads back charged.
	/// </summary>
	public class CapacitorElm : CircuitElm
	{
		double _capacitance;
		double _voltdiff;
		double _compResistance;
		double _curSourceValue;
		CircuitPoint[] _plate1, _plate2;

		public override string DescriptionText
		{
			get { return "Stores charge; its voltage changes with the current it takes."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Capacitor"; }
		}

		public CapacitorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_capacitance = st.NextDouble(1e-5);
			_voltdiff = st.NextDouble(0);
		}

		public override int GetTypeId() { return 'c'; }

		public double Capacitance { get { return _capacitance; } }

		public override string dump()
		{
			return base.dump() + " " + DV(_capacitance) + " " + DV(_voltdiff);
		}

		public override void reset()
		{
			base.reset();
			current = _voltdiff = _curSourceValue = 0;
		}

		public override void stamp()
		{
			_compResistance = Circuit.SimTimeStep / (2 * _capacitance);
			Circuit.stampResistor(nodes[0], nodes[1], _compResistance);
			Circuit.stampRightSide(nodes[0]);
			Circuit.stampRightSide(nodes[1]);
		}

		public override void startIteration()
		{
			_curSourceValue = -_voltdiff / _compResistance - current;
		}

		public override void doStep()
		{
			Circuit.stampCurrentSource(nodes[0], nodes[1], _curSourceValue);
		}

		public override void calculateCurrent()
		{
			// Before the first stamp the nodes hold no solved voltage, only the zero that the
			// analysis puts on grounded posts: the saved voltage stands.
			if (_compResistance == 0)
				return;
			_voltdiff = volts[0] - volts[1];
			current = _voltdiff / _compResistance + _curSourceValue;
		}

		public override double getVoltageDiff() { return _voltdiff; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(12);
			_plate1 = newPointArray(2);
			_plate2 = newPointArray(2);
			interpPoint2(lead1, lead2, _plate1[0], _plate1[1], 0, 12);
			interpPoint2(lead1, lead2, _plate2[0], _plate2[1], 1, 12);
			setBbox(point1, point2, 12);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			setVoltageColor(g, volts[0]);
			drawThickLine(g, _plate1[0], _plate1[1]);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, _plate2[0], _plate2[1]);
			if (Circuit.ShowValues)
				drawValues(g, getShortUnitText(_capacitance, "F"), 16);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Capacitor";
			getBasicInfo(arr);
			arr[3] = "C = " + getUnitText(_capacitance, "F");
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? current : getVoltageDiff();
		}

		public override EditInfo getEditInfo(int n)
		{
			return n == 0 ? new EditInfo("Capacitance (F)", _capacitance) : null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_capacitance = ei.Value;
		}
	}
}
