using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A voltage source whose voltage follows the microphone: each time step it reads one sample
	/// (-1 to 1) from the recorder and puts sample × peak voltage on post 0 against post 1.
	/// </summary>
	public class MicrophoneElm : CircuitElm
	{
		IAudioRecorder _recorder;
		double _peakVoltage;
		double _voltage;

		public override string DescriptionText
		{
			get { return "Voltage source that follows the sound picked up by the microphone."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Microphone"; }
		}

		public MicrophoneElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_peakVoltage = st.NextDouble(1);
		}

		public override int GetTypeId() { return 173; }

		public override string dump()
		{
			return base.dump() + " " + DV(_peakVoltage);
		}

		public override double MinSimBandwidth { get { return MinAudioSimBandwidth; } }

		public override int getVoltageSourceCount() { return 1; }

		public override void stamp()
		{
			Circuit.stampVoltageSource(nodes[1], nodes[0], voltSource);
		}

		public override void startIteration()
		{
			// One sample per time step, so the recorder runs at the sim's steps per second; it is
			// replaced when the time step changes.
			int simFreq = (int)(1 / Circuit.SimTimeStep + 0.5);
			if ((_recorder == null || _recorder.SimFrequency != simFreq) && Circuit.NewAudioRecorder != null)
			{
				if (_recorder != null)
					_recorder.Stop();
				_recorder = Circuit.NewAudioRecorder(simFreq);
			}
			_voltage = _recorder != null ? _recorder.ReadSample() * _peakVoltage : 0;
		}

		public override void doStep()
		{
			Circuit.updateVoltageSource(nodes[1], nodes[0], voltSource, _voltage);
		}

		public override void delete()
		{
			base.delete();
			if (_recorder != null)
			{
				_recorder.Stop();
				_recorder = null;
			}
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
		}

		protected override void draw(IGraphics g)
		{
			int r = 12;
			draw2Leads(g);
			setVoltageColor(g, (volts[0] + volts[1]) / 2);
			var center = interpPoint(lead1, lead2, 0.5);
			g.DrawOval(center.X - r, center.Y - r, r * 2, r * 2, 3);
			// The bar across the post 0 side of the circle is the diaphragm.
			var a = interpPoint(lead1, lead2, 0, r);
			var b = interpPoint(lead1, lead2, 0, -r);
			drawThickLine(g, a, b);
			if (Circuit.ShowValues)
				drawValues(g, "", 16);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Microphone";
			getBasicInfo(arr);
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? getCurrent() : getVoltageDiff();
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Peak Voltage (V)", _peakVoltage);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				_peakVoltage = ei.Value;
		}
	}
}
