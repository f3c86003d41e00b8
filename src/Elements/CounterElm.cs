namespace Circuit.Elements
{
	/// <summary>
	/// A binary counter of bits outputs: each rising clock edge adds one, wrapping to 0 after
	/// 2^bits - 1; a high R clears it at once and holds it at 0. Pin 0 is the clock, pin 1 is R and
	/// pin 2 + i is Qi (Q0 the least significant bit), drawn with the most significant bit on top.
	/// </summary>
	public class CounterElm : ChipElm
	{
		public override string DescriptionText { get { return "Binary counter that counts rising clock edges."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Counter_(digital)"; } }

		public CounterElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 160; }

		public override string getChipName() { return "Counter"; }

		protected override void CreatePins()
		{
			sizeX = 2;
			sizeY = bits > 2 ? bits : 2;
			pins = new Pin[bits + 2];
			pins[0] = new Pin(0, SIDE_W, "");
			pins[0].clock = true;
			pins[1] = new Pin(sizeY - 1, SIDE_W, "R");
			for (int i = 0; i != bits; i++)
			{
				pins[i + 2] = new Pin(bits - 1 - i, SIDE_E, "Q" + i);
				pins[i + 2].output = true;
			}
		}

		protected override void execute()
		{
			if (pins[0].value && !lastClock)
			{
				// Adds one: each bit flips, and the carry goes on past the bits that flip to 0.
				for (int i = 2; i != bits + 2; i++)
				{
					pins[i].value = !pins[i].value;
					if (pins[i].value)
						break;
				}
			}
			lastClock = pins[0].value;
			if (pins[1].value)
			{
				for (int i = 2; i != bits + 2; i++)
					pins[i].value = false;
			}
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n != 0)
				return null;
			var ei = new EditInfo("# of Bits", bits, 1, 16, 1);
			ei.SetIntegral();
			return ei;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value >= 1)
			{
				bits = (int)ei.Value;
				SetupPins();
				SetPoints(x, y, x2, y2);
			}
		}
	}
}
