/*
 * Models a single-pole double-throw switch as one 0 V voltage source from the common post to
 * whichever throw the position selects, so the selected throw is tied to the common post and this
 * element leaves the other throw unjoined. getConnection, stamp, getVoltageDiff and draw all index
 * the throw by position, so they agree on which one is joined.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A changeover switch: the common post (point1) joins throw 1 (post 1) or throw 2 (post 2)
	/// through a 0 V voltage source. The throws lie a grid cell either side of point2.
	/// </summary>
	public class Switch2Elm : SwitchElm
	{
		CircuitPoint[] _throws, _throwLeads;

		public Switch2Elm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 'S'; }

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			// Post 1 is _throws[0] and post 2 is _throws[1], so position must be 0 or 1 for the n
			// = position + 1 lookups elsewhere to land on a throw.
			return n == 0 ? point1 : _throws[n - 1];
		}

		public override int getVoltageSourceCount() { return 1; }
		public override bool isWire() { return true; }
		public override bool IsPolarityReversible { get { return false; } }

		public override bool getConnection(int n1, int n2)
		{
			return (n1 == 0 && n2 == position + 1) || (n2 == 0 && n1 == position + 1);
		}

		public override void stamp()
		{
			// Which node the common post is joined to depends on position, so a change of position
			// needs a fresh stamp.
			Circuit.stampVoltageSource(nodes[0], nodes[position + 1], voltSource, 0);
		}

		public override double getVoltageDiff() { return volts[0] - volts[position + 1]; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			int gs = Circuit.GridSize;
			// Throw 1 lies one grid size to one side of point2, and throw 2 lies the same distance
			// to the other side.
			_throws = new[] { interpPoint(point1, point2, 1, gs), interpPoint(point1, point2, 1, -gs) };
			_throwLeads = new[] { interpPoint(lead1, lead2, 1, gs), interpPoint(lead1, lead2, 1, -gs) };
			setBbox(point1, point2, gs);
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, point1, lead1);
			for (int i = 0; i != 2; i++)
			{
				setVoltageColor(g, volts[i + 1]);
				drawThickLine(g, _throwLeads[i], _throws[i]);
			}
			SetElementColor(g);
			// The blade is drawn only from lead1 to the selected throw's lead, and current dots
			// run only along the common lead and that throw.
			drawThickLine(g, lead1, _throwLeads[position]);
			if (Circuit.ShowValues)
				drawValues(g, "", 20);
			updateDotCount();
			drawDots(g, point1, lead1, curcount);
			drawDots(g, _throwLeads[position], _throws[position], curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			arr[0] = "Switch (SPDT)";
			// position is 0-based, so it is shown as throw 1 or throw 2.
			arr[3] = "throw " + (position + 1);
		}

		protected override string[] PositionNames { get { return new[] { "Throw 1", "Throw 2" }; } }
	}
}
