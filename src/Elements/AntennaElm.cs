using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A one-post source giving what an antenna picks up: the sum of several carriers of equal
	/// amplitude, so the output never exceeds the maximum voltage.
	/// </summary>
	public class AntennaElm : RailElm
	{
		/// <summary>
		/// Carrier frequencies (Hz), kept below half the default 4096 Hz step rate so that each
		/// is sampled without aliasing.
		/// </summary>
		static readonly double[] Carriers = { 101, 257, 503, 911 };

		/// <summary>
		/// Saved field: the maximum voltage (V).
		/// </summary>
		public AntennaElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			maxVoltage = st.NextDouble(5);
		}

		public override int GetTypeId() { return 'A'; }

		protected override string dumpFields()
		{
			return DV(maxVoltage);
		}

		protected override bool IsConstant { get { return false; } }

		public override double getVoltage()
		{
			double v = 0;
			foreach (var fc in Carriers)
				v += Math.Sin(2 * pi * fc * Circuit.SimTime);
			return maxVoltage * v / Carriers.Length;
		}

		/// <summary>
		/// A mast with a V opening at its top.
		/// </summary>
		protected override void drawSymbol(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			var fork = interpPoint(point1, point2, 1 - 12 / dn);
			drawThickLine(g, lead2, point2);
			drawThickLine(g, fork, interpPoint(fork, point2, 1, 10));
			drawThickLine(g, fork, interpPoint(fork, point2, 1, -10));
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Antenna";
			getBasicInfo(arr);
			arr[3] = "Vmax = " + getVoltageText(maxVoltage);
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override EditInfo getEditInfo(int n)
		{
			return n == 0 ? new EditInfo("Max Voltage (V)", maxVoltage) : null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				maxVoltage = ei.Value;
		}
	}
}
