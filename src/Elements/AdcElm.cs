using System;

namespace Circuit.Elements
{
	/// <summary>
	/// An n-bit analog-to-digital converter: the outputs show floor(2^bits * In / V+), held between
	/// 0 and 2^bits - 1, with In and V+ measured against ground. Pins 0 to bits - 1 are the outputs,
	/// the most significant bit first; pin bits is In and pin bits + 1 is V+.
	/// </summary>
	public class AdcElm : ChipElm
	{
		public override string DescriptionText { get { return "Converts an input voltage to a binary number, as a fraction of the reference voltage."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Analog-to-digital_converter"; } }

		public AdcElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 163; }

		public override string getChipName() { return "ADC"; }

		protected override void CreatePins()
		{
			sizeX = 2;
			sizeY = bits > 2 ? bits : 2;
			pins = new Pin[bits + 2];
			for (int i = 0; i != bits; i++)
			{
				pins[i] = new Pin(i, SIDE_E, "D" + (bits - 1 - i));
				pins[i].output = true;
			}
			pins[bits] = new Pin(0, SIDE_W, "In");
			pins[bits + 1] = new Pin(sizeY - 1, SIDE_W, "V+");
		}

		protected override void execute()
		{
			int max = (1 << bits) - 1;
			double vref = pins[bits + 1].Voltage;
			int v = vref > 0 ? (int)Math.Floor(pins[bits].Voltage / vref * (max + 1)) : 0;
			v = Math.Max(0, Math.Min(max, v));
			for (int i = 0; i != bits; i++)
				pins[i].value = (v & (1 << (bits - 1 - i))) != 0;
		}
	}
}
