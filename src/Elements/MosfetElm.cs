using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// An enhancement MOSFET with the square-law model. Post 0 is the gate at point1; the source
	/// (post 1) and drain (post 2) are a grid step either side of point2. Flag bit 1 makes it
	/// p-channel, which mirrors every voltage and current (pnp = -1); the saved threshold is in
	/// n-channel terms. Source and drain swap roles when the drain falls below the source.
	/// </summary>
	public class MosfetElm : CircuitElm
	{
		protected const int hs = 32;
		const double gmin = 1e-9;

		/// <summary>
		/// Largest change of Vgs or Vds (V) allowed in one sub-iteration.
		/// </summary>
		const double maxStep = 0.5;

		protected int pnp;
		protected double vth, beta;
		double lastvgs, lastvds;
		double ids, gm, gds;
		protected CircuitPoint[] gate, plate, channel, src, drn;
		protected Polygon arrow;

		public override string DescriptionText
		{
			get { return "Field-effect transistor: the gate voltage above the threshold opens a channel from drain to source."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/MOSFET"; }
		}

		public MosfetElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			pnp = (f & 1) != 0 ? -1 : 1;
			vth = st.NextDouble(getDefaultThreshold());
			beta = getBeta();
		}

		protected virtual double getDefaultThreshold() { return 1.5; }

		/// <summary>
		/// The transconductance parameter (A/V²): Ids = β/2·(Vgs − Vth)² in saturation.
		/// </summary>
		protected virtual double getBeta() { return 0.02; }

		public override int GetTypeId() { return 'f'; }

		public override string dump()
		{
			return base.dump() + " " + DV(vth);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 0 ? point1 : (n == 1 ? src[2] : drn[2]);
		}

		public override bool nonLinear() { return true; }

		public override bool getConnection(int n1, int n2) { return n1 != 0 && n2 != 0; }

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			lastvgs = lastvds = ids = 0;
		}

		public override void stamp()
		{
			Circuit.stampNonLinear(nodes[1]);
			Circuit.stampNonLinear(nodes[2]);
		}

		/// <summary>
		/// Sets ids, gm and gds for a channel with vds ≥ 0, in n-channel terms.
		/// </summary>
		void calc(double vgs, double vds)
		{
			double vov = vgs - vth;
			if (vov <= 0)
				ids = gm = gds = 0;
			else if (vds < vov)
			{
				ids = beta * (vov - vds / 2) * vds;
				gm = beta * vds;
				gds = beta * (vov - vds);
			}
			else
			{
				ids = beta / 2 * vov * vov;
				gm = beta * vov;
				gds = 0;
			}
			ids += gmin * vds;
			gds += gmin;
		}

		public override void doStep()
		{
			double vgs = lastvgs + Math.Max(-maxStep, Math.Min(maxStep, pnp * (volts[0] - volts[1]) - lastvgs));
			double vds = lastvds + Math.Max(-maxStep, Math.Min(maxStep, pnp * (volts[2] - volts[1]) - lastvds));
			if (Math.Abs(vgs - lastvgs) > Diode.tolerance || Math.Abs(vds - lastvds) > Diode.tolerance)
				Circuit.converged = false;
			lastvgs = vgs;
			lastvds = vds;

			int s = nodes[1], d = nodes[2];
			if (vds < 0)
			{
				vgs -= vds;
				vds = -vds;
				s = nodes[2];
				d = nodes[1];
			}
			calc(vgs, vds);
			// The current into d is pnp·ids linearised: gm·Vgs + gds·Vds + ieq.
			Circuit.stampMatrix(d, nodes[0], gm);
			Circuit.stampMatrix(d, s, -gm - gds);
			Circuit.stampMatrix(d, d, gds);
			Circuit.stampMatrix(s, nodes[0], -gm);
			Circuit.stampMatrix(s, s, gm + gds);
			Circuit.stampMatrix(s, d, -gds);
			double ieq = pnp * (ids - gm * vgs - gds * vds);
			Circuit.stampRightSide(d, -ieq);
			Circuit.stampRightSide(s, ieq);
		}

		/// <summary>
		/// current is the current into the drain.
		/// </summary>
		public override void calculateCurrent()
		{
			double vgs = pnp * (volts[0] - volts[1]), vds = pnp * (volts[2] - volts[1]);
			if (vds < 0)
			{
				calc(vgs - vds, -vds);
				current = -pnp * ids;
			}
			else
			{
				calc(vgs, vds);
				current = pnp * ids;
			}
		}

		public override double getVoltageDiff() { return volts[2] - volts[1]; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			double fg = dn > 0 ? 1 - 20 / dn : 0, fc = dn > 0 ? 1 - 12 / dn : 0;
			gate = new[] { point1, interpPoint(point1, point2, fg) };
			plate = new[] { interpPoint(point1, point2, fg, 16), interpPoint(point1, point2, fg, -16) };
			channel = new[] { interpPoint(point1, point2, fc, 16), interpPoint(point1, point2, fc, -16) };
			drn = new[] { interpPoint(point1, point2, fc, 12), interpPoint(point1, point2, 1, 12), interpPoint(point1, point2, 1, hs) };
			src = new[] { interpPoint(point1, point2, fc, -12), interpPoint(point1, point2, 1, -12), interpPoint(point1, point2, 1, -hs) };
			// The source arrow points away from the channel for n-channel, into it for p-channel.
			arrow = pnp == 1 ? createArrow(src[0], src[1]) : createArrow(src[1], src[0]);
			setBbox(point1, point2, hs);
		}

		protected static Polygon createArrow(CircuitPoint from, CircuitPoint to)
		{
			return createPolygon(to, interpPoint(from, to, 0.4, 4), interpPoint(from, to, 0.4, -4));
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, gate[0], gate[1]);
			drawThickLine(g, plate[0], plate[1]);
			setVoltageColor(g, (volts[1] + volts[2]) / 2);
			drawThickLine(g, channel[0], channel[1]);
			setVoltageColor(g, volts[2]);
			drawThickLine(g, drn[0], drn[1]);
			drawThickLine(g, drn[1], drn[2]);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, src[0], src[1]);
			drawThickLine(g, src[1], src[2]);
			SetElementColor(g);
			g.FillPolygon(arrow);
			updateDotCount();
			drawDots(g, drn[2], drn[1], curcount);
			drawDots(g, drn[1], drn[0], curcount);
			drawDots(g, src[0], src[1], curcount);
			drawDots(g, src[1], src[2], curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = (pnp == 1 ? "n" : "p") + "-MOSFET";
			arr[1] = "Ids = " + getCurrentText(current);
			arr[2] = "Vgs = " + getVoltageText(volts[0] - volts[1]);
			arr[3] = "Vds = " + getVoltageText(volts[2] - volts[1]);
			arr[4] = "Vth = " + getVoltageText(pnp * vth);
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 3; }

		public override double getScopeValue(int n)
		{
			if (n == 1)
				return current;
			return n == 2 ? volts[0] - volts[1] : volts[2] - volts[1];
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Threshold Voltage", pnp * vth);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				vth = pnp * ei.Value;
		}
	}
}
