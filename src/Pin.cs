using Circuit.Elements;

namespace Circuit
{
	/// <summary>
	/// One pin of a chip: its place on the body, its label and its logic state. post and stub are
	/// set by ChipElm.UpdatePoints.
	/// </summary>
	public class Pin
	{
		public int pos;
		public Side side;
		public string text;
		public bool output, value, clock, bubble, lineOver;
		public double Voltage;
		public double current;
		public int voltSource;
		public ChipElm Element;
		public CircuitPoint post, stub, textloc;

		public Pin(string text)
		{
			this.text = text;
		}

		public Pin(int pos, Side side, string text)
		{
			this.pos = pos;
			this.side = side;
			this.text = text;
		}
	}
}
