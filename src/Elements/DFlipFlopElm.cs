namespace Circuit.Elements
{
	/// <summary>
	/// Pins: D, Q, Q̄ and the clock. On each rising clock edge Q takes D and Q̄ its inverse; between
	/// edges both hold.
	/// </summary>
	public class DFlipFlopElm : ChipElm
	{
		public override string DescriptionText { get { return "Stores the D input on each rising clock edge."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Flip-flop_(electronics)#D_flip-flop"; } }

		public DFlipFlopElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
			pins[2].value = !pins[1].value;
		}

		public override int GetTypeId() { return 155; }

		public override string getChipName() { return "D Flip-flop"; }

		protected override void CreatePins()
		{
			sizeX = 2;
			sizeY = 3;
			pins = new Pin[4];
			pins[0] = new Pin(0, SIDE_W, "D");
			pins[1] = new Pin(0, SIDE_E, "Q");
			pins[1].output = true;
			pins[2] = new Pin(2, SIDE_E, "Q");
			pins[2].output = true;
			pins[2].lineOver = true;
			pins[3] = new Pin(2, SIDE_W, "");
			pins[3].clock = true;
		}

		protected override void execute()
		{
			if (pins[3].value && !lastClock)
			{
				pins[1].value = pins[0].value;
				pins[2].value = !pins[0].value;
			}
			lastClock = pins[3].value;
		}
	}
}
