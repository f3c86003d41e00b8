namespace Circuit.Elements
{
	/// <summary>
	/// Three outputs, X, Y and Z, each driven to the acceleration along its axis (in g) times the
	/// scale, read from the device once per time step. Without an accelerometer they stay at 0 V.
	/// </summary>
	public class AccelerometerElm : ChipElm
	{
		double _scale;
		readonly double[] _accel = new double[3];

		public override string DescriptionText
		{
			get { return "Outputs voltages that follow the device's acceleration along its X, Y and Z axes."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Accelerometer"; }
		}

		public AccelerometerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
			_scale = st.NextDouble(1);
		}

		public override int GetTypeId() { return 174; }

		public override string getChipName() { return "Accelerometer"; }

		protected override bool needsBits() { return false; }

		public override string dump()
		{
			return base.dump() + " " + DV(_scale);
		}

		protected override void CreatePins()
		{
			sizeX = 2;
			sizeY = 3;
			pins = new Pin[3];
			string[] names = { "X", "Y", "Z" };
			for (int i = 0; i != 3; i++)
				pins[i] = new Pin(i, SIDE_E, names[i]) { output = true };
		}

		/// <summary>
		/// Sets each pin's Voltage from the device's acceleration.
		/// </summary>
		protected override void execute()
		{
			if (Circuit.GetCurrentAccel != null)
				Circuit.GetCurrentAccel(_accel);
			for (int i = 0; i != 3; i++)
				pins[i].Voltage = _accel[i] * _scale;
		}

		public override void startIteration()
		{
			execute();
		}

		public override void doStep()
		{
			for (int i = 0; i != 3; i++)
				Circuit.updateVoltageSource(0, nodes[i], pins[i].voltSource, pins[i].Voltage);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Scale (V/g)", _scale);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				_scale = ei.Value;
		}
	}
}
