using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A thyristor: post 0 the anode (point1), post 1 the cathode (point2), post 2 the gate, one grid
	/// step beside the cathode. The gate-cathode path is a pn junction. The anode-cathode path
	/// blocks (a large resistance) until the gate current passes the trigger current; then it
	/// conducts as a pn junction, and stays on until its current falls below the holding current.
	/// The state changes between time steps.
	/// </summary>
	public class ScrElm : CircuitElm
	{
		const double vt = Diode.vt;
		const double isat = 1e-14;
		const double offResistance = 1e7;
		const int gsize = 32;

		double _triggerCurrent, _holdingCurrent;
		bool _on;
		double _vak, _vgk, _ia, _ig;
		double _gA, _iA, _gG, _iG;
		CircuitPoint _gate, _gateBend;
		CircuitPoint[] _bar;
		Polygon _arrow;

		public override string DescriptionText
		{
			get { return "Thyristor: a gate current switches it on; it stays on until its current falls below the holding current."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Silicon-controlled_rectifier"; }
		}

		public ScrElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_triggerCurrent = st.NextDouble(.001);
			_holdingCurrent = st.NextDouble(.005);
		}

		public override int GetTypeId() { return 169; }

		public override string dump()
		{
			return base.dump() + " " + DV(_triggerCurrent) + " " + DV(_holdingCurrent);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(16);
			_bar = newPointArray(2);
			interpPoint2(lead1, lead2, _bar[0], _bar[1], 1, 8);
			var tip = newPointArray(2);
			interpPoint2(lead1, lead2, tip[0], tip[1], 0, 8);
			_arrow = createPolygon(tip[0], tip[1], lead2);
			_gate = interpPoint(point1, point2, 1, gsize);
			_gateBend = interpPoint(lead1, lead2, 1.5, gsize);
			setBbox(point1, point2, gsize);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 2 ? _gate : base.getPost(n);
		}

		public override bool nonLinear() { return true; }

		public override void reset()
		{
			base.reset();
			_on = false;
			_vak = _vgk = _ia = _ig = _gA = _iA = _gG = _iG = 0;
		}

		public override void stamp()
		{
			Circuit.stampNonLinear(nodes[0]);
			Circuit.stampNonLinear(nodes[1]);
			Circuit.stampNonLinear(nodes[2]);
		}

		public override void startIteration()
		{
			if (_on && _ia < _holdingCurrent)
				_on = false;
			if (_ig > _triggerCurrent)
				_on = true;
		}

		public override void doStep()
		{
			_vgk = stampJunction(nodes[2], nodes[1], volts[2] - volts[1], _vgk, out _gG, out _iG);
			if (_on)
				_vak = stampJunction(nodes[0], nodes[1], volts[0] - volts[1], _vak, out _gA, out _iA);
			else
				Circuit.stampResistor(nodes[0], nodes[1], offResistance);
		}

		/// <summary>
		/// Stamps the junction law I = Is (exp(V/Vt) - 1) linearised at v as I = geq V + ieq, after
		/// limiting a rise of v from vold to the logarithm of its size once v is past the knee;
		/// returns the v used.
		/// </summary>
		double stampJunction(int a, int b, double v, double vold, out double geq, out double ieq)
		{
			double vcrit = vt * Math.Log(vt / (Math.Sqrt(2) * isat));
			if (v > vcrit && Math.Abs(v - vold) > 2 * vt)
			{
				if (vold > 0)
				{
					double arg = 1 + (v - vold) / vt;
					v = arg > 0 ? vold + vt * Math.Log(arg) : vcrit;
				}
				else
					v = vt * Math.Log(v / vt);
				Circuit.converged = false;
			}
			else if (Math.Abs(v - vold) > Diode.tolerance)
				Circuit.converged = false;
			double ex = Math.Exp(v / vt);
			geq = isat * ex / vt + Diode.gmin;
			ieq = isat * (ex - 1) - geq * v;
			Circuit.stampConductance(a, b, geq);
			Circuit.stampCurrentSource(a, b, ieq);
			return v;
		}

		public override void calculateCurrent()
		{
			_ig = _gG * (volts[2] - volts[1]) + _iG;
			double vak = volts[0] - volts[1];
			_ia = _on ? _gA * vak + _iA : vak / offResistance;
			current = _ia;
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			setVoltageColor(g, volts[0]);
			g.FillPolygon(_arrow);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, _bar[0], _bar[1]);
			setVoltageColor(g, volts[2]);
			drawThickLine(g, lead2, _gateBend);
			drawThickLine(g, _gateBend, _gate);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "SCR";
			arr[1] = "Ia = " + getCurrentText(_ia);
			arr[2] = "Vak = " + getVoltageText(volts[0] - volts[1]);
			arr[3] = "Ig = " + getCurrentText(_ig);
			arr[4] = "Vgk = " + getVoltageText(volts[2] - volts[1]);
			arr[5] = _on ? "on" : "off";
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 4; }

		public override double getScopeValue(int n)
		{
			if (n == 1)
				return _ia;
			if (n == 2)
				return volts[0] - volts[1];
			return n == 3 ? _ig : volts[2] - volts[1];
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Gate Trigger Current (A)", _triggerCurrent);
			if (n == 1)
				return new EditInfo("Holding Current (A)", _holdingCurrent);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_triggerCurrent = ei.Value;
			else if (n == 1 && ei.Value > 0)
				_holdingCurrent = ei.Value;
		}
	}
}
