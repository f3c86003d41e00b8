using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A junction FET: the MOSFET's square law with the pinch-off voltage as its (negative, in
	/// n-channel terms) threshold, so it conducts Idss = β/2·Vp² with the gate at 0 V and is cut off
	/// past pinch-off; the gate-source junction is a diode.
	/// </summary>
	public class JfetElm : MosfetElm
	{
		Diode diode;

		public override string DescriptionText
		{
			get { return "Junction field-effect transistor: conducts with its gate at 0 V and is cut off when the gate passes the pinch-off voltage."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/JFET"; }
		}

		public JfetElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
			diode = new Diode(sim);
			diode.setup(0.7, 0);
		}

		protected override double getDefaultThreshold() { return -4; }

		protected override double getBeta() { return 0.00125; }

		public override int GetTypeId() { return 'j'; }

		public override bool getConnection(int n1, int n2) { return true; }

		public override void reset()
		{
			base.reset();
			diode.reset();
		}

		public override void stamp()
		{
			base.stamp();
			if (pnp == 1)
				diode.stamp(nodes[0], nodes[1]);
			else
				diode.stamp(nodes[1], nodes[0]);
		}

		public override void doStep()
		{
			base.doStep();
			diode.doStep(pnp * (volts[0] - volts[1]));
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			// The gate lead meets the channel, with the junction's arrow on it.
			var tip = gate[1];
			gate[1] = interpPoint(channel[0], channel[1], 0.5);
			plate = channel;
			arrow = pnp == 1 ? createArrow(tip, gate[1]) : createArrow(gate[1], tip);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			arr[0] = (pnp == 1 ? "n" : "p") + "-JFET";
			arr[4] = "Vp = " + getVoltageText(pnp * vth);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Pinch-off Voltage", pnp * vth);
			return null;
		}
	}
}
