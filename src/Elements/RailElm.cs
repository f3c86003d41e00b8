using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A voltage source from ground to its one post (point1); the symbol sits at point2.
	/// </summary>
	public class RailElm : VoltageElm
	{
		public RailElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		protected RailElm(CirSim sim, int xa, int ya, int xb, int yb, int f)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'R'; }

		public override int getPostCount() { return 1; }
		public override bool hasGroundConnection(int n1) { return true; }
		protected override int LowNode { get { return 0; } }
		protected override int HighNode { get { return nodes[0]; } }
		public override double getVoltageDiff() { return volts[0]; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			lead1 = point1;
			lead2 = IsConstant || dn < 16 ? point2 : interpPoint(point1, point2, 1 - 16 / dn);
			setBbox(point1, point2, 16);
			adjustBbox(point2.X - 16, point2.Y - 16, point2.X + 16, point2.Y + 16);
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, point1, lead2);
			drawSymbol(g);
			updateDotCount();
			drawDots(g, point1, lead2, -curcount);
			drawPosts(g);
		}

		/// <summary>
		/// The voltage written at the end for DC, the waveform in a circle otherwise.
		/// </summary>
		protected virtual void drawSymbol(IGraphics g)
		{
			if (IsConstant)
			{
				SetElementColor(g);
				drawCenteredText(g, getShortUnitText(getVoltage(), "V"), point2.X, point2.Y, true, true);
			}
			else
				drawWaveform(g, point2);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			if (IsConstant)
				arr[0] = "Voltage Rail";
		}
	}
}
