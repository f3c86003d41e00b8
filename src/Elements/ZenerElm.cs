/*
 * Extends the diode with one saved field, the zener voltage, which the constructor reads after the
 * diode's own fields and dump appends after them, so the two orders must stay in step. Changing it
 * in the editor reruns setup. The symbol adds two wings to the cathode bar.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A diode that also conducts in reverse once the voltage across it reaches its zener voltage
	/// (the reverse voltage at which it carries 10 mA).
	/// </summary>
	public class ZenerElm : DiodeElm
	{
		CircuitPoint[] wings;

		public override string DescriptionText
		{
			get { return "Diode that conducts in reverse above its breakdown voltage, often used as a voltage reference."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Zener_diode"; }
		}

		public ZenerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
			// Read after the diode's fields, in the order dump writes them; 5.6 is passed to the
			// tokenizer as the default.
			zvoltage = st.NextDouble(5.6);
			setup();
		}

		public override int GetTypeId() { return 'z'; }

		public override string dump()
		{
			return base.dump() + " " + DV(zvoltage);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			// Each wing sits past one end of the cathode bar, offset hs + 4 to opposite sides.
			wings = new[] { interpPoint(lead1, lead2, 0.75, hs + 4), interpPoint(lead1, lead2, 1.25, -hs - 4) };
		}

		protected override void draw(IGraphics g)
		{
			base.draw(g);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, cathode[0], wings[0]);
			drawThickLine(g, cathode[1], wings[1]);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			arr[0] = "Zener Diode";
			arr[5] = "Vz = " + getVoltageText(zvoltage);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 1)
				return new EditInfo("Zener Voltage @ 10 mA", zvoltage);
			return base.getEditInfo(n);
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Only a positive value is taken here, and setup is rerun with it.
			if (n == 1 && ei.Value > 0)
			{
				zvoltage = ei.Value;
				setup();
			}
			else
				base.setEditValue(n, ei);
		}
	}
}
