namespace Circuit.Elements
{
	/// <summary>
	/// A 555 timer. Three 5 kΩ resistors from Vcc to ground hold the control pin at 2/3 Vcc and the
	/// node below it at half the control voltage (the lower two are stamped as one 10 kΩ, since only
	/// the trigger comparator reads that node). One comparator resets the flip-flop while the
	/// threshold is above the control voltage, the other sets it while the trigger is below half of
	/// it (the trigger wins when both act), and reset below 0.7 V clears it over both. While the
	/// flip-flop is set the output is driven to Vcc; while it is clear the output is at ground and
	/// the discharge transistor joins the discharge pin to ground through 10 Ω. With FLAG_GROUND
	/// (the palette's flags 2) the chip has its own ground pin; without it, it uses circuit ground.
	/// </summary>
	public class TimerElm : ChipElm
	{
		const int FLAG_GROUND = 2;
		const int N_DIS = 0;
		const int N_TRIG = 1;
		const int N_THRES = 2;
		const int N_CTL = 3;
		const int N_OUT = 4;
		const int N_RST = 5;
		const int N_VCC = 6;
		const int N_GND = 7;

		public override string DescriptionText { get { return "555 timer: makes pulses and oscillations timed by external resistors and capacitors."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/555_timer_IC"; } }

		public TimerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 161; }

		public override string getChipName() { return "555 Timer"; }

		protected override bool needsBits() { return false; }

		bool hasGroundPin { get { return (flags & FLAG_GROUND) != 0; } }

		int groundNode { get { return hasGroundPin ? nodes[N_GND] : 0; } }

		double groundVoltage { get { return hasGroundPin ? volts[N_GND] : 0; } }

		protected override void CreatePins()
		{
			sizeX = 3;
			sizeY = 5;
			pins = new Pin[hasGroundPin ? 8 : 7];
			pins[N_DIS] = new Pin(1, SIDE_W, "dis");
			pins[N_TRIG] = new Pin(3, SIDE_W, "tr");
			pins[N_THRES] = new Pin(2, SIDE_W, "th");
			pins[N_CTL] = new Pin(2, SIDE_S, "ctl");
			pins[N_OUT] = new Pin(2, SIDE_E, "out");
			pins[N_OUT].output = true;
			pins[N_RST] = new Pin(2, SIDE_N, "rst");
			pins[N_VCC] = new Pin(0, SIDE_N, "Vcc");
			if (hasGroundPin)
				pins[N_GND] = new Pin(0, SIDE_S, "gnd");
		}

		public override bool nonLinear() { return true; }

		public override void stamp()
		{
			Circuit.stampResistor(nodes[N_VCC], nodes[N_CTL], 5000);
			Circuit.stampResistor(nodes[N_CTL], groundNode, 10000);
			Circuit.stampVoltageSource(groundNode, nodes[N_OUT], pins[N_OUT].voltSource);
			Circuit.stampNonLinear(nodes[N_DIS]);
			Circuit.stampNonLinear(groundNode);
		}

		/// <summary>
		/// The comparators and the flip-flop, from the pin voltages of the last solution.
		/// </summary>
		protected override void execute()
		{
			double vg = groundVoltage;
			bool q = pins[N_OUT].value;
			if (volts[N_RST] - vg < .7)
				q = false;
			else if (volts[N_TRIG] - vg < (volts[N_CTL] - vg) / 2)
				q = true;
			else if (volts[N_THRES] > volts[N_CTL])
				q = false;
			if (q != pins[N_OUT].value)
			{
				pins[N_OUT].value = q;
				Circuit.converged = false;
			}
		}

		public override void doStep()
		{
			execute();
			if (!pins[N_OUT].value)
				Circuit.stampResistor(nodes[N_DIS], groundNode, 10);
			double vout = pins[N_OUT].value ? volts[N_VCC] - groundVoltage : 0;
			Circuit.updateVoltageSource(groundNode, nodes[N_OUT], pins[N_OUT].voltSource, vout);
		}
	}
}
