using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Holds its one post at 0 V through a negligible resistance to the ground node, so any number
	/// of grounds may share a node; the symbol sits at the far end.
	/// </summary>
	public class GroundElm : CircuitElm
	{
		public GroundElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'g'; }

		public override int getPostCount() { return 1; }
		public override bool hasGroundConnection(int n1) { return true; }

		public override bool IsPolarityReversible { get { return false; } }

		const double Resistance = 1e-6;

		public override void stamp()
		{
			Circuit.stampResistor(0, nodes[0], Resistance);
		}

		/// <summary>
		/// The current flowing from the post into ground.
		/// </summary>
		public override void calculateCurrent() { current = volts[0] / Resistance; }

		public override double getVoltageDiff() { return volts[0]; }

		CircuitPoint[] _bars;

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			setBbox(point1, point2, 11);
			// Three bars past the end of the lead, each shorter than the one before.
			_bars = new CircuitPoint[6];
			for (int i = 0; i != 3; i++)
			{
				double f = dn > 0 ? 1 + i * 5 / dn : 1;
				_bars[2 * i] = interpPoint(point1, point2, f, 10 - i * 4);
				_bars[2 * i + 1] = interpPoint(point1, point2, f, i * 4 - 10);
				adjustBbox(_bars[2 * i], _bars[2 * i + 1]);
			}
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, 0);
			drawThickLine(g, point1, point2);
			for (int i = 0; i != 3; i++)
				drawThickLine(g, _bars[2 * i], _bars[2 * i + 1]);
			updateDotCount();
			drawDots(g, point1, point2, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Ground";
			arr[1] = "I = " + getCurrentText(current);
		}

		public override bool CanScope(int n) { return n == 1; }

		public override double getScopeValue(int n) { return n == 1 ? current : 0; }
	}
}
