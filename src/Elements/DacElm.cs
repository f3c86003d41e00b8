namespace Circuit.Elements
{
	/// <summary>
	/// An n-bit digital-to-analog converter: the output is V+ * N / 2^bits, where N is the number on
	/// the inputs (high above 2.5 V) and V+ is measured against ground. Pins 0 to bits - 1 are the
	/// inputs, the most significant bit first; pin bits is the output and pin bits + 1 is V+.
	/// </summary>
	public class DacElm : ChipElm
	{
		double outputVoltage;

		public override string DescriptionText { get { return "Converts a binary number to a voltage, as a fraction of the reference voltage."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Digital-to-analog_converter"; } }

		public DacElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 162; }

		public override string getChipName() { return "DAC"; }

		protected override void CreatePins()
		{
			sizeX = 2;
			sizeY = bits > 2 ? bits : 2;
			pins = new Pin[bits + 2];
			for (int i = 0; i != bits; i++)
				pins[i] = new Pin(i, SIDE_W, "D" + (bits - 1 - i));
			pins[bits] = new Pin(0, SIDE_E, "O");
			pins[bits].output = true;
			pins[bits + 1] = new Pin(sizeY - 1, SIDE_E, "V+");
		}

		protected override void execute()
		{
			int n = 0;
			for (int i = 0; i != bits; i++)
				n = n * 2 + (volts[i] > 2.5 ? 1 : 0);
			outputVoltage = volts[bits + 1] * n / (1 << bits);
		}

		/// <summary>
		/// Drives the output at the converted voltage rather than at a logic level.
		/// </summary>
		public override void doStep()
		{
			execute();
			Circuit.updateVoltageSource(0, nodes[bits], pins[bits].voltSource, outputVoltage);
		}
	}
}
