using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// An operational amplifier from point1 (input side) to point2 (output). Post 0 is the
	/// inverting input one grid step to one side of point1, post 1 the non-inverting input one step
	/// to the other side, post 2 the output at point2. The output is a voltage source to ground
	/// that follows the gain times the input difference, held between the minimum and maximum
	/// output voltages.
	/// </summary>
	public class OpAmpElm : CircuitElm
	{
		const double gain = 100000;
		const int gsize = 32;

		double _maxOut, _minOut;
		int _region; // -1 at the minimum, 0 linear, 1 at the maximum
		bool _triedLinear;
		CircuitPoint[] _in, _inLeads;
		CircuitPoint _minusText, _plusText;
		Polygon _triangle;

		public override string DescriptionText
		{
			get { return "High-gain differential amplifier; its output is limited to its supply range."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Operational_amplifier"; }
		}

		public OpAmpElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_maxOut = st.NextDouble(15);
			_minOut = st.NextDouble(-15);
		}

		public override int GetTypeId() { return 'a'; }

		public override string dump()
		{
			return base.dump() + " " + DV(_maxOut) + " " + DV(_minOut);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(Math.Max(0, (int)dn - gsize * 2));
			_in = new CircuitPoint[2];
			_inLeads = new CircuitPoint[2];
			for (int i = 0; i != 2; i++)
			{
				int side = i == 0 ? gsize : -gsize;
				_in[i] = interpPoint(point1, point2, 0, side);
				_inLeads[i] = interpPoint(lead1, lead2, 0, side);
			}
			_minusText = interpPoint(lead1, lead2, .2, gsize / 2);
			_plusText = interpPoint(lead1, lead2, .2, -gsize / 2);
			_triangle = createPolygon(interpPoint(lead1, lead2, 0, gsize * 1.5), interpPoint(lead1, lead2, 0, -gsize * 1.5), lead2);
			setBbox(point1, point2, gsize * 1.5);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 2 ? point2 : _in[n];
		}

		public override int getVoltageSourceCount() { return 1; }

		public override bool nonLinear() { return true; }

		public override bool getConnection(int n1, int n2) { return false; }

		public override bool hasGroundConnection(int n1) { return n1 == 2; }

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			_region = 0;
		}

		public override void stamp()
		{
			Circuit.stampVoltageSource(0, nodes[2], voltSource);
			Circuit.stampNonLinear(Circuit.UnsafeNodeList.Count + voltSource);
		}

		public override void startIteration()
		{
			_triedLinear = false;
		}

		/// <summary>
		/// Stamps the output row as Vout - g (V+ - V-) = v0: g the gain and v0 = 0 in the linear
		/// region, g = 0 and v0 the limit once gain times the difference passes that limit. A jump
		/// from one limit straight to the other is limited, once per time step, to the linear region,
		/// where negative feedback settles it; positive feedback carries it on to the other limit.
		/// </summary>
		public override void doStep()
		{
			double vd = volts[1] - volts[0];
			int region = gain * vd > _maxOut ? 1 : gain * vd < _minOut ? -1 : 0;
			if (region != _region)
			{
				Circuit.converged = false;
				if (region == -_region && !_triedLinear)
				{
					region = 0;
					_triedLinear = true;
				}
			}
			_region = region;
			int vn = Circuit.UnsafeNodeList.Count + voltSource;
			if (region == 0)
			{
				Circuit.stampMatrix(vn, nodes[0], gain);
				Circuit.stampMatrix(vn, nodes[1], -gain);
			}
			Circuit.updateVoltageSource(0, nodes[2], voltSource, region == 1 ? _maxOut : region == -1 ? _minOut : 0);
		}

		public override double getVoltageDiff() { return volts[2]; }

		public override double getPower() { return volts[2] * current; }

		protected override void draw(IGraphics g)
		{
			for (int i = 0; i != 2; i++)
			{
				setVoltageColor(g, volts[i]);
				drawThickLine(g, _in[i], _inLeads[i]);
			}
			setVoltageColor(g, volts[2]);
			drawThickLine(g, lead2, point2);
			SetElementFillColor(g);
			g.FillPolygon(_triangle);
			SetElementColor(g);
			g.DrawPolygon(_triangle, 2);
			drawCenteredText(g, "-", _minusText.X, _minusText.Y, true, true);
			drawCenteredText(g, "+", _plusText.X, _plusText.Y, true, true);
			updateDotCount();
			drawDots(g, lead2, point2, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Op-Amp";
			arr[1] = "V+ = " + getVoltageText(volts[1]);
			arr[2] = "V- = " + getVoltageText(volts[0]);
			arr[3] = "Vout = " + getVoltageText(volts[2]);
			arr[4] = "Iout = " + getCurrentText(current);
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 4; }

		public override double getScopeValue(int n)
		{
			return n == 4 ? current : volts[n == 1 ? 1 : n == 2 ? 0 : 2];
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Max Output (V)", _maxOut);
			if (n == 1)
				return new EditInfo("Min Output (V)", _minOut);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				_maxOut = ei.Value;
			else if (n == 1)
				_minOut = ei.Value;
		}
	}
}
