using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A seven-segment display: inputs a to g (pins 0 to 6) and no outputs. Each segment is drawn
	/// lit while its input reads high.
	/// </summary>
	public class SevenSegElm : ChipElm
	{
		public override string DescriptionText { get { return "Display of seven segments that shows a digit."; } }
		public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Seven-segment_display"; } }

		public SevenSegElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 157; }

		public override string getChipName() { return "7-Segment Display"; }

		protected override bool needsBits() { return false; }

		protected override void CreatePins()
		{
			sizeX = 4;
			sizeY = 8;
			pins = new Pin[7];
			for (int i = 0; i != 7; i++)
				pins[i] = new Pin(i, SIDE_W, ((char)('a' + i)).ToString());
		}

		/// <summary>
		/// A display drives nothing: doStep has already read each input's level into its pin,
		/// which draw shows.
		/// </summary>
		protected override void execute()
		{
		}

		protected override void draw(IGraphics g)
		{
			base.draw(g);
			// The digit's corners, left to right and top to bottom: segment i runs from corner
			// ends[2i] to corner ends[2i + 1] (a top, b and c right, d bottom, e and f left, g middle).
			int xl = x + 64, xr = x + 128, yt = y + 16, ym = y + 104, yb = y + 192;
			int[] cx = { xl, xr, xl, xr, xl, xr };
			int[] cy = { yt, yt, ym, ym, yb, yb };
			int[] ends = { 0, 1, 1, 3, 3, 5, 4, 5, 2, 4, 0, 2, 2, 3 };
			for (int i = 0; i != 7; i++)
			{
				g.SetColor(pins[i].value ? Circuit.Theme.LedLitColor : Circuit.Theme.LedDimColor);
				int a = ends[2 * i], b = ends[2 * i + 1];
				g.DrawLine(cx[a], cy[a], cx[b], cy[b], 6);
			}
		}
	}
}
