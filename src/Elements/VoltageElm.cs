using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// An independent voltage source: post 1 is held getVoltage() above post 0.
	/// </summary>
	public class VoltageElm : CircuitElm
	{
		public const int WF_DC = 0;
		public const int WF_AC = 1;
		public const int WF_SQUARE = 2;
		public const int WF_TRIANGLE = 3;
		public const int WF_SAWTOOTH = 4;
		public const int WF_PULSE = 5;

		static readonly string[] WaveformNames = { "DC", "AC", "Square", "Triangle", "Sawtooth", "Pulse" };
		static readonly string[] KindNames = { "Voltage Source", "AC Source", "Square Wave", "Triangle Wave", "Sawtooth", "Pulse" };

		protected int waveform;
		protected double frequency, maxVoltage, bias, phaseShift, dutyCycle;

		/// <summary>
		/// Saved fields: waveform, frequency (Hz), maximum voltage (the amplitude; the voltage for
		/// DC), bias, phase shift (degrees), duty cycle.
		/// </summary>
		public VoltageElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: this(sim, xa, ya, xb, yb, f)
		{
			waveform = st.NextInt(WF_DC);
			frequency = st.NextDouble(frequency);
			maxVoltage = st.NextDouble(maxVoltage);
			bias = st.NextDouble(bias);
			phaseShift = st.NextDouble(phaseShift);
			dutyCycle = st.NextDouble(dutyCycle);
		}

		/// <summary>
		/// Sets the defaults without reading, for sources that save other fields.
		/// </summary>
		protected VoltageElm(CirSim sim, int xa, int ya, int xb, int yb, int f)
			: base(sim, xa, ya, xb, yb, f)
		{
			frequency = 40;
			maxVoltage = 5;
			dutyCycle = 0.5;
		}

		public override int GetTypeId() { return 'v'; }

		public override string dump()
		{
			return base.dump() + " " + dumpFields();
		}

		/// <summary>
		/// The saved fields in the order the constructor reads them.
		/// </summary>
		protected virtual string dumpFields()
		{
			return waveform + " " + DV(frequency) + " " + DV(maxVoltage) + " " + DV(bias) + " " +
				DV(phaseShift) + " " + DV(dutyCycle);
		}

		/// <summary>
		/// The waveform over one period (frac from 0 to 1), between -1 and 1; the pulse is 0 or 1.
		/// AC and triangle start at 0 and rise, as a sine does.
		/// </summary>
		protected virtual double Shape(double frac)
		{
			switch (waveform)
			{
				case WF_AC:
					return Math.Sin(2 * pi * frac);
				case WF_SQUARE:
					return frac < dutyCycle ? 1 : -1;
				case WF_TRIANGLE:
					return frac < 0.25 ? 4 * frac : (frac < 0.75 ? 2 - 4 * frac : 4 * frac - 4);
				case WF_SAWTOOTH:
					return 2 * frac - 1;
				case WF_PULSE:
					return frac < dutyCycle ? 1 : 0;
				default:
					return 1;
			}
		}

		public virtual double getVoltage()
		{
			double c = frequency * Circuit.SimTime + phaseShift / 360;
			return bias + maxVoltage * Shape(c - Math.Floor(c));
		}

		/// <summary>
		/// A DC source is stamped once; every other source is updated on each step.
		/// </summary>
		protected virtual bool IsConstant { get { return waveform == WF_DC; } }

		/// <summary>
		/// The source holds HighNode getVoltage() above LowNode.
		/// </summary>
		protected virtual int LowNode { get { return nodes[0]; } }
		protected virtual int HighNode { get { return nodes[1]; } }

		public override int getVoltageSourceCount() { return 1; }

		public override void stamp()
		{
			if (IsConstant)
				Circuit.stampVoltageSource(LowNode, HighNode, voltSource, getVoltage());
			else
				Circuit.stampVoltageSource(LowNode, HighNode, voltSource);
		}

		public override void doStep()
		{
			if (!IsConstant)
				Circuit.updateVoltageSource(LowNode, HighNode, voltSource, getVoltage());
		}

		public override double getVoltageDiff() { return volts[1] - volts[0]; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(waveform == WF_DC ? 8 : 32);
			setBbox(point1, point2, 16);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			if (waveform == WF_DC)
			{
				// The short plate is the negative end, the long one the positive.
				setVoltageColor(g, volts[0]);
				drawThickLine(g, interpPoint(lead1, lead2, 0, 6), interpPoint(lead1, lead2, 0, -6));
				setVoltageColor(g, volts[1]);
				drawThickLine(g, interpPoint(lead1, lead2, 1, 14), interpPoint(lead1, lead2, 1, -14));
			}
			else
			{
				drawWaveform(g, interpPoint(lead1, lead2, 0.5));
			}
			if (Circuit.ShowValues)
				drawValues(g, getShortUnitText(maxVoltage, "V"), 20);
			doDots(g);
			drawPosts(g);
		}

		/// <summary>
		/// A circle of radius 16 around c holding one period of Shape.
		/// </summary>
		protected void drawWaveform(IGraphics g, CircuitPoint c)
		{
			SetElementColor(g);
			g.DrawOval(c.X - 16, c.Y - 16, 32, 32, 3);
			const int n = 16;
			for (int i = 0; i != n; i++)
			{
				g.DrawLine(c.X - 10 + i * 20f / n, c.Y - 8 * (float)Shape((double)i / n),
					c.X - 10 + (i + 1) * 20f / n, c.Y - 8 * (float)Shape((double)(i + 1) / n), 2);
			}
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = waveform >= 0 && waveform < KindNames.Length ? KindNames[waveform] : KindNames[0];
			getBasicInfo(arr);
			arr[3] = "P = " + getUnitText(getPower(), "W");
			if (waveform != WF_DC)
			{
				arr[4] = "f = " + getUnitText(frequency, "Hz");
				arr[5] = "Vmax = " + getVoltageText(maxVoltage);
			}
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 3; }

		public override double getScopeValue(int n)
		{
			if (n == 1)
				return getCurrent();
			if (n == 2)
				return getVoltageDiff();
			if (n == 3)
				return getPower();
			return 0;
		}

		/// <summary>
		/// 0 waveform and 1 voltage for every source; the rest only for a changing one.
		/// </summary>
		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
			{
				var ei = new EditInfo("Waveform");
				ei.Choice = new Choice(WaveformNames);
				ei.Choice.SelectedIndex = waveform;
				ei.NeedsNewDialog = true;
				return ei;
			}
			if (n == 1)
				return new EditInfo(waveform == WF_DC ? "Voltage (V)" : "Max Voltage (V)", maxVoltage);
			if (waveform == WF_DC)
				return null;
			if (n == 2)
				return new EditInfo("DC Offset (V)", bias);
			if (n == 3)
				return new EditInfo("Frequency (Hz)", frequency);
			if (n == 4)
				return new EditInfo("Phase Offset (degrees)", phaseShift);
			if (n == 5 && (waveform == WF_SQUARE || waveform == WF_PULSE))
				return new EditInfo("Duty Cycle", dutyCycle, 0, 1, 0.05);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Choice.SelectedIndex >= 0)
			{
				waveform = ei.Choice.SelectedIndex;
				UpdatePoints();
			}
			else if (n == 1)
				maxVoltage = ei.Value;
			else if (n == 2)
				bias = ei.Value;
			else if (n == 3)
				frequency = ei.Value;
			else if (n == 4)
				phaseShift = ei.Value;
			else if (n == 5)
				dutyCycle = ei.Value;
		}
	}
}
