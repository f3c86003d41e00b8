using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A three-terminal positive regulator: post 0 the input (point1), post 1 the ground, one grid
	/// step beside the middle, post 2 the output (point2). A voltage source from input to output
	/// holds the output at the rated voltage above ground while the input is more than the dropout
	/// above that; below it the output follows the input, the dropout lower, and once the output
	/// would have to sink current the source turns into a large resistance.
	/// </summary>
	public class IC78xxElm : CircuitElm
	{
		const int gsize = 32;
		const double offResistance = 1e8;

		double _voltage, _dropout;
		int _region; // 0 off, 1 dropout, 2 regulating
		CircuitPoint _ground, _groundLead;
		CircuitPoint _textPos;

		public override string DescriptionText
		{
			get { return "Fixed positive voltage regulator."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/78xx"; }
		}

		public IC78xxElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_voltage = st.NextDouble(5);
			_dropout = st.NextDouble(2);
		}

		public override int GetTypeId() { return 172; }

		public override string dump()
		{
			return base.dump() + " " + DV(_voltage) + " " + DV(_dropout);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(gsize);
			_ground = interpPoint(point1, point2, .5, gsize);
			_groundLead = interpPoint(point1, point2, .5, gsize / 2);
			_textPos = interpPoint(point1, point2, .5);
			setBbox(point1, point2, gsize);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 1 ? _ground : n == 0 ? point1 : point2;
		}

		public override int getVoltageSourceCount() { return 1; }

		public override bool nonLinear() { return true; }

		public override bool getConnection(int n1, int n2) { return n1 != 1 && n2 != 1; }

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			_region = 0;
		}

		public override void stamp()
		{
			Circuit.stampVoltageSource(nodes[0], nodes[2], voltSource);
			Circuit.stampNonLinear(Circuit.UnsafeNodeList.Count + voltSource);
		}

		/// <summary>
		/// The source row reads Vout - Vin = -dropout in dropout. Regulating, Vin - Vground is added
		/// to its left side so that it reads Vout - Vground = the rated voltage; off, the source
		/// current times a large resistance, so that it reads Vin - Vout = R I.
		/// </summary>
		public override void doStep()
		{
			int region = volts[0] - volts[1] > _voltage + _dropout ? 2 :
				(_region == 0 ? volts[0] - volts[2] > _dropout : current > 0) ? 1 : 0;
			if (region != _region)
				Circuit.converged = false;
			_region = region;
			int vn = Circuit.UnsafeNodeList.Count + voltSource;
			if (region == 2)
			{
				Circuit.stampMatrix(vn, nodes[0], 1);
				Circuit.stampMatrix(vn, nodes[1], -1);
			}
			else if (region == 0)
				Circuit.stampMatrix(vn, vn, offResistance);
			Circuit.updateVoltageSource(nodes[0], nodes[2], voltSource, region == 2 ? _voltage : region == 1 ? -_dropout : 0);
		}

		public override double getVoltageDiff() { return volts[2] - volts[1]; }

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, _ground, _groundLead);
			SetElementFillColor(g);
			g.FillRect(_textPos.X - gsize / 2, _textPos.Y - gsize / 2, gsize, gsize);
			SetElementColor(g);
			g.DrawRoundedRect(_textPos.X - gsize / 2, _textPos.Y - gsize / 2, gsize, gsize, 2, 2);
			drawCenteredText(g, "78" + ((int)_voltage).ToString("00"), _textPos.X, _textPos.Y, true, true);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Regulator";
			arr[1] = "Vin = " + getVoltageText(volts[0] - volts[1]);
			arr[2] = "Vout = " + getVoltageText(volts[2] - volts[1]);
			arr[3] = "Iout = " + getCurrentText(current);
			arr[4] = _region == 2 ? "regulating" : _region == 1 ? "dropout" : "off";
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 3; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? volts[0] - volts[1] : n == 2 ? volts[2] - volts[1] : current;
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Output Voltage (V)", _voltage);
			if (n == 1)
				return new EditInfo("Dropout Voltage (V)", _dropout);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_voltage = ei.Value;
			else if (n == 1 && ei.Value >= 0)
				_dropout = ei.Value;
		}
	}
}
