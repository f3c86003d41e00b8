using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A vacuum triode drawn as a tube centred on point2, with the grid (post 1) at point1, the plate
	/// (post 0) one grid step above the tube's centre and the cathode (post 2) one step below. The
	/// plate current follows the three-halves law Ip = K (Vpk + mu Vgk)^1.5, and is zero while
	/// Vpk + mu Vgk is negative. A grid above the plate counts as if at the plate's voltage, so no
	/// current reaches a plate at or below the cathode. The grid draws no current.
	/// </summary>
	public class TriodeElm : CircuitElm
	{
		const int gsize = 32;
		const int radius = 20;

		double _mu, _perveance;
		double _lastvpk, _lastvgk;
		bool _lastAbove;
		CircuitPoint _plate, _cathode, _plateIn, _cathodeIn, _gridIn;
		CircuitPoint[] _plateBar, _cathodeBar;

		public override string DescriptionText
		{
			get { return "Vacuum tube amplifier: the grid voltage controls the plate current."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Triode"; }
		}

		public TriodeElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_mu = st.NextDouble(100);
			_perveance = st.NextDouble(3.4e-6);
		}

		public override int GetTypeId() { return 170; }

		public override string dump()
		{
			return base.dump() + " " + DV(_mu) + " " + DV(_perveance);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			_plate = interpPoint(point1, point2, 1, gsize);
			_cathode = interpPoint(point1, point2, 1, -gsize);
			_plateIn = interpPoint(point1, point2, 1, radius / 2);
			_cathodeIn = interpPoint(point1, point2, 1, -radius / 2);
			_gridIn = dn > radius ? interpPoint(point1, point2, 1 - radius / dn) : point1;
			_plateBar = newPointArray(2);
			_cathodeBar = newPointArray(2);
			interpPoint2(_plateIn, point2, _plateBar[0], _plateBar[1], 0, radius / 2);
			interpPoint2(_cathodeIn, point2, _cathodeBar[0], _cathodeBar[1], 0, radius / 2);
			setBbox(point1, _plate, 0);
			adjustBbox(_cathode, interpPoint(point1, point2, 1, radius));
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 0 ? _plate : n == 1 ? point1 : _cathode;
		}

		public override bool nonLinear() { return true; }

		public override bool getConnection(int n1, int n2) { return n1 != 1 && n2 != 1; }

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			_lastvpk = _lastvgk = 0;
			_lastAbove = false;
		}

		public override void stamp()
		{
			Circuit.stampNonLinear(nodes[0]);
			Circuit.stampNonLinear(nodes[2]);
		}

		/// <summary>
		/// The plate current at vpk and vgk, with its slopes along vpk (gp) and vgk (gg) on the
		/// side of the grid-at-plate kink that gridAbovePlate names.
		/// </summary>
		double plateCurrent(double vpk, double vgk, bool gridAbovePlate, out double gp, out double gg)
		{
			double e = Math.Max(0, gridAbovePlate ? (1 + _mu) * vpk : vpk + _mu * vgk);
			double d = 1.5 * _perveance * Math.Sqrt(e);
			gp = gridAbovePlate ? d * (1 + _mu) : d;
			gg = gridAbovePlate ? 0 : d * _mu;
			return _perveance * e * Math.Sqrt(e);
		}

		/// <summary>
		/// Stamps the plate current linearised at the present voltages: a conductance gp from plate
		/// to cathode, a current gg times Vgk, and the remainder as a current source. A step across
		/// the kink is linearised at the kink, with the slopes of the side it went to.
		/// </summary>
		public override void doStep()
		{
			double vpk = volts[0] - volts[2];
			double vgk = volts[1] - volts[2];
			bool above = vgk > vpk;
			if (above != _lastAbove)
				vpk = vgk;
			if (Math.Abs(vpk - _lastvpk) > Diode.tolerance || Math.Abs(vgk - _lastvgk) > Diode.tolerance)
				Circuit.converged = false;
			_lastvpk = vpk;
			_lastvgk = vgk;
			_lastAbove = above;
			double gp, gg;
			double ip = plateCurrent(vpk, vgk, above, out gp, out gg);
			Circuit.stampConductance(nodes[0], nodes[2], gp);
			Circuit.stampVCCurrentSource(nodes[0], nodes[2], nodes[1], nodes[2], gg);
			Circuit.stampCurrentSource(nodes[0], nodes[2], ip - gp * vpk - gg * vgk);
		}

		public override void calculateCurrent()
		{
			double gp, gg;
			double vpk = volts[0] - volts[2], vgk = volts[1] - volts[2];
			current = plateCurrent(vpk, vgk, vgk > vpk, out gp, out gg);
		}

		public override double getVoltageDiff() { return volts[0] - volts[2]; }

		protected override void draw(IGraphics g)
		{
			SetElementColor(g);
			g.DrawOval(point2.X - radius, point2.Y - radius, radius * 2, radius * 2, 2);
			setVoltageColor(g, volts[0]);
			drawThickLine(g, _plate, _plateIn);
			drawThickLine(g, _plateBar[0], _plateBar[1]);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, point1, _gridIn);
			for (int i = 0; i != 4; i++)
				drawThickLine(g, interpPoint(_gridIn, point2, i / 2.0), interpPoint(_gridIn, point2, i / 2.0 + .25));
			setVoltageColor(g, volts[2]);
			drawThickLine(g, _cathode, _cathodeIn);
			drawThickLine(g, _cathodeBar[0], _cathodeBar[1]);
			updateDotCount();
			drawDots(g, _plate, _plateIn, curcount);
			drawDots(g, _cathodeIn, _cathode, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Triode";
			arr[1] = "Ip = " + getCurrentText(current);
			arr[2] = "Vpk = " + getVoltageText(volts[0] - volts[2]);
			arr[3] = "Vgk = " + getVoltageText(volts[1] - volts[2]);
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 3; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? current : n == 2 ? volts[0] - volts[2] : volts[1] - volts[2];
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
			{
				var ei = new EditInfo("Amplification Factor", _mu);
				ei.SetDimensionless();
				return ei;
			}
			if (n == 1)
				return new EditInfo("Perveance (A/V^1.5)", _perveance);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_mu = ei.Value;
			else if (n == 1 && ei.Value > 0)
				_perveance = ei.Value;
		}
	}
}
