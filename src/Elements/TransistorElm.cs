/*
 * Models a bipolar transistor for the nonlinear solver. Each iteration, doStep limits both
 * junction voltages against the previous iteration's values and clears converged while either
 * still moves. It then calls calcJunctions and stamps every terminal's current, linearised at
 * those voltages. After a solve, calculateCurrent recomputes the three currents at the unlimited
 * voltages for info, scopes, power and dots. UpdatePoints must run before getPost or draw, because
 * the posts come from the coll and emit arrays it builds. Voltages are multiplied by pnp going in
 * and currents coming out, so one NPN model serves both types.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A bipolar transistor (Ebers-Moll transport model). Post 0 is the base at point1; the
	/// collector (post 1) and emitter (post 2) are a grid step either side of point2. pnp is 1 for
	/// NPN and -1 for PNP, which mirrors every voltage and current.
	/// </summary>
	public class TransistorElm : CircuitElm
	{
		/// <summary>
		/// Collector and emitter posts sit this many pixels either side of point2; it is also the
		/// bounding-box margin.
		/// </summary>
		const int hs = 32;
		const double isat = 1e-13;
		/// <summary>
		/// With a reverse gain of 1, the collector term iR·(1 + 1/betaR) is 2·iR.
		/// </summary>
		const double betaR = 1;

		int pnp;
		double beta;
		/// <summary>
		/// Limited junction voltages from the previous iteration, in NPN terms; reset zeroes them,
		/// so the first step starts from unbiased junctions.
		/// </summary>
		double lastvbe, lastvbc;
		double ib, ic, ie;
		/// <summary>
		/// Written by calcJunctions and read straight after it by doStep or calculateCurrent.
		/// </summary>
		double iF, iR, gF, gR;
		double curcountB, curcountC, curcountE;
		CircuitPoint barCenter;
		CircuitPoint[] bar, coll, emit;
		Polygon arrow;

		public override string DescriptionText
		{
			get { return "Bipolar junction transistor: a small base current controls a collector current beta times larger."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Bipolar_junction_transistor"; }
		}

		public TransistorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			// Any negative saved value gives PNP and anything else NPN, so dump always writes back
			// 1 or -1.
			pnp = st.NextInt(1) < 0 ? -1 : 1;
			beta = st.NextDouble(100);
		}

		public override int GetTypeId() { return 't'; }

		public override string dump()
		{
			return base.dump() + " " + pnp + " " + DV(beta);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 0 ? point1 : (n == 1 ? coll[2] : emit[2]);
		}

		public override bool nonLinear() { return true; }

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			lastvbe = lastvbc = 0;
			ib = ic = ie = 0;
		}

		public override void stamp()
		{
			for (int i = 0; i != 3; i++)
				Circuit.stampNonLinear(nodes[i]);
		}

		/// <summary>
		/// Sets the forward and reverse junction currents and conductances, in NPN terms.
		/// </summary>
		void calcJunctions(double vbe, double vbc)
		{
			double ef = Math.Exp(vbe / Diode.vt), er = Math.Exp(vbc / Diode.vt);
			iF = isat * (ef - 1) + Diode.gmin * vbe;
			iR = isat * (er - 1) + Diode.gmin * vbc;
			// The gmin term keeps each conductance above zero even when its junction is reverse
			// biased.
			gF = isat * ef / Diode.vt + Diode.gmin;
			gR = isat * er / Diode.vt + Diode.gmin;
		}

		public override void doStep()
		{
			double vcrit = Diode.criticalVoltage(isat);
			double vbe = Diode.limitStep(pnp * (volts[0] - volts[2]), lastvbe, vcrit);
			double vbc = Diode.limitStep(pnp * (volts[0] - volts[1]), lastvbc, vcrit);
			// The test uses the limited values, so the iteration continues while limiting is still
			// shifting them.
			if (Math.Abs(vbe - lastvbe) > Diode.tolerance || Math.Abs(vbc - lastvbc) > Diode.tolerance)
				Circuit.converged = false;
			lastvbe = vbe;
			lastvbc = vbc;
			calcJunctions(vbe, vbc);

			// Each terminal's current is linearised as i0 + a·Δvbe + b·Δvbc.
			double ic0 = iF - iR * (1 + 1 / betaR), ib0 = iF / beta + iR / betaR;
			// These are the partial derivatives of ic and ib: for example, ∂ic/∂vbc = -gR·(1 +
			// 1/betaR) = -2·gR.
			double ac = gF, bc = -gR * (1 + 1 / betaR);
			double ab = gF / beta, bb = gR / betaR;
			stampTerminal(nodes[1], ic0, ac, bc, vbe, vbc);
			stampTerminal(nodes[0], ib0, ab, bb, vbe, vbc);
			// The emitter takes minus the sum of the other two, so the three currents always add
			// to zero.
			stampTerminal(nodes[2], -ic0 - ib0, -ac - ab, -bc - bb, vbe, vbc);
		}

		void stampTerminal(int n, double i0, double a, double b, double vbe, double vbc)
		{
			// The current a·vbe + b·vbc equals a(Vb − Ve) + b(Vb − Vc), which gives coefficients
			// a+b for base, −a for emitter and −b for collector. For PNP the voltages and the
			// current both flip sign, so only the constant term carries pnp.
			Circuit.stampMatrix(n, nodes[0], a + b);
			Circuit.stampMatrix(n, nodes[2], -a);
			Circuit.stampMatrix(n, nodes[1], -b);
			Circuit.stampRightSide(n, -pnp * (i0 - a * vbe - b * vbc));
		}

		public override void calculateCurrent()
		{
			calcJunctions(pnp * (volts[0] - volts[2]), pnp * (volts[0] - volts[1]));
			// Same formulas as doStep's ic0 and ib0, but taken at the solved voltages without
			// limiting and returned in real polarity.
			ic = pnp * (iF - iR * (1 + 1 / betaR));
			ib = pnp * (iF / beta + iR / betaR);
			ie = -ic - ib;
			current = ic;
		}

		public override double getVoltageDiff() { return volts[1] - volts[2]; }

		public override double getPower()
		{
			// Emitter as reference: Vbe·Ib + Vce·Ic.
			return (volts[0] - volts[2]) * ib + (volts[1] - volts[2]) * ic;
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			// f puts the bar 16 pixels short of point2; a zero-length element leaves f at 0 rather
			// than dividing by zero.
			double f = dn > 0 ? 1 - 16 / dn : 0;
			barCenter = interpPoint(point1, point2, f);
			bar = newPointArray(2);
			interpPoint2(point1, point2, bar[0], bar[1], f, 16);
			// Index 0 is on the bar 8 pixels off the axis, index 1 is 16 pixels off at point2,
			// index 2 is the post.
			coll = new[] { interpPoint(point1, point2, f, 8), interpPoint(point1, point2, 1, 16), interpPoint(point1, point2, 1, hs) };
			emit = new[] { interpPoint(point1, point2, f, -8), interpPoint(point1, point2, 1, -16), interpPoint(point1, point2, 1, -hs) };
			// The emitter arrow points out of the base for NPN and into it for PNP.
			var from = pnp == 1 ? emit[0] : emit[1];
			var to = pnp == 1 ? emit[1] : emit[0];
			arrow = createPolygon(to, interpPoint(from, to, 0.5, 4), interpPoint(from, to, 0.5, -4));
			setBbox(point1, point2, hs);
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, point1, barCenter);
			drawThickLine(g, bar[0], bar[1]);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, coll[0], coll[1]);
			drawThickLine(g, coll[1], coll[2]);
			setVoltageColor(g, volts[2]);
			drawThickLine(g, emit[0], emit[1]);
			drawThickLine(g, emit[1], emit[2]);
			g.FillPolygon(arrow);
			curcountB = updateDotCount(ib, curcountB);
			curcountC = updateDotCount(ic, curcountC);
			curcountE = updateDotCount(ie, curcountE);
			drawDots(g, point1, barCenter, curcountB);
			// Each dot path runs from its post toward the bar, the direction of that terminal's
			// positive current.
			drawDots(g, coll[2], coll[0], curcountC);
			drawDots(g, emit[2], emit[0], curcountE);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = (pnp == 1 ? "NPN" : "PNP") + " Transistor";
			arr[1] = "Ib = " + getCurrentText(ib);
			arr[2] = "Ic = " + getCurrentText(ic);
			arr[3] = "Ie = " + getCurrentText(ie);
			arr[4] = "Vbe = " + getVoltageText(volts[0] - volts[2]);
			arr[5] = "Vbc = " + getVoltageText(volts[0] - volts[1]);
			arr[6] = "Vce = " + getVoltageText(volts[1] - volts[2]);
			arr[7] = "β = " + getUnitText(beta, "");
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 6; }

		public override double getScopeValue(int n)
		{
			switch (n)
			{
				case 1: return ib;
				case 2: return ic;
				case 3: return ie;
				case 4: return volts[0] - volts[2];
				case 5: return volts[0] - volts[1];
				case 6: return volts[1] - volts[2];
			}
			return 0;
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
			{
				var ei = new EditInfo("Beta/hFE", beta);
				ei.SetDimensionless();
				return ei;
			}
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Zero or negative values are ignored, which keeps iF/beta finite.
			if (n == 0 && ei.Value > 0)
				beta = ei.Value;
		}
	}
}
