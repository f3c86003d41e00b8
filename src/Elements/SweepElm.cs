using System;

namespace Circuit.Elements
{
	/// <summary>
	/// A one-post sine source whose frequency rises linearly from the minimum to the maximum over
	/// each sweep time, then starts again; the phase is carried on so the sine stays smooth.
	/// </summary>
	public class SweepElm : RailElm
	{
		double _minFrequency, _maxFrequency, _sweepTime;
		double _frequency, _phase;

		/// <summary>
		/// Saved fields: minimum frequency, maximum frequency (Hz), sweep time (s), amplitude (V).
		/// </summary>
		public SweepElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_minFrequency = st.NextDouble(20);
			_maxFrequency = st.NextDouble(1000);
			_sweepTime = st.NextDouble(0.1);
			maxVoltage = st.NextDouble(5);
			_frequency = _minFrequency;
		}

		public override int GetTypeId() { return 165; }

		protected override string dumpFields()
		{
			return DV(_minFrequency) + " " + DV(_maxFrequency) + " " + DV(_sweepTime) + " " + DV(maxVoltage);
		}

		protected override bool IsConstant { get { return false; } }

		public override void reset()
		{
			base.reset();
			_phase = 0;
			_frequency = _minFrequency;
		}

		/// <summary>
		/// Sets this step's frequency from the time into the sweep, then advances the phase by it.
		/// </summary>
		public override void startIteration()
		{
			double t = Circuit.SimTime % _sweepTime;
			_frequency = _minFrequency + (_maxFrequency - _minFrequency) * t / _sweepTime;
			_phase += 2 * pi * _frequency * Circuit.SimTimeStep;
		}

		public override double getVoltage()
		{
			return maxVoltage * Math.Sin(_phase);
		}

		/// <summary>
		/// A sine that gets faster across the period, for the symbol.
		/// </summary>
		protected override double Shape(double frac)
		{
			return Math.Sin(2 * pi * frac * (1 + 2 * frac));
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Sweep";
			getBasicInfo(arr);
			arr[3] = "f = " + getUnitText(_frequency, "Hz");
			arr[4] = "range = " + getUnitText(_minFrequency, "Hz") + " .. " + getUnitText(_maxFrequency, "Hz");
			arr[5] = "time = " + getUnitText(_sweepTime, "s");
		}

		public override double getScopeValue(int n)
		{
			return n == 3 ? _frequency : base.getScopeValue(n);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Min Frequency (Hz)", _minFrequency);
			if (n == 1)
				return new EditInfo("Max Frequency (Hz)", _maxFrequency);
			if (n == 2)
				return new EditInfo("Sweep Time (s)", _sweepTime);
			if (n == 3)
				return new EditInfo("Max Voltage (V)", maxVoltage);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				_minFrequency = ei.Value;
			else if (n == 1)
				_maxFrequency = ei.Value;
			else if (n == 2 && ei.Value > 0)
				_sweepTime = ei.Value;
			else if (n == 3)
				maxVoltage = ei.Value;
		}
	}
}
