using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A 0 V voltage source between its two posts; its current is the source current.
	/// </summary>
	public class WireElm : CircuitElm
	{
		const int FLAG_SHOWCURRENT = 1;
		const int FLAG_SHOWVOLTAGE = 2;

		/// <summary>
		/// Laid by the auto-router and removed with the next route until it is committed; not
		/// saved.
		/// </summary>
		public bool IsAutoRouted;

		public WireElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'w'; }

		/// <summary>
		/// Writes the current beside the wire; kept in the flags.
		/// </summary>
		public bool ShowsCurrent
		{
			get { return (flags & FLAG_SHOWCURRENT) != 0; }
			set { flags = value ? flags | FLAG_SHOWCURRENT : flags & ~FLAG_SHOWCURRENT; }
		}

		/// <summary>
		/// Writes the voltage beside the wire; kept in the flags.
		/// </summary>
		public bool ShowsVoltage
		{
			get { return (flags & FLAG_SHOWVOLTAGE) != 0; }
			set { flags = value ? flags | FLAG_SHOWVOLTAGE : flags & ~FLAG_SHOWVOLTAGE; }
		}

		/// <summary>
		/// True when p lies on the wire between its ends, less than a pixel off it; the ends
		/// themselves do not count, so a wire is only split inside.
		/// </summary>
		public bool ContainsPoint(CircuitPoint p)
		{
			if (p.Equals(point1) || p.Equals(point2))
				return false;
			return p.ClosestPointOnLineSegment(point1, point2).DistanceTo(p) < 1;
		}

		public override int getVoltageSourceCount() { return 1; }
		public override bool isWire() { return true; }

		public override void stamp()
		{
			Circuit.stampVoltageSource(nodes[0], nodes[1], voltSource, 0);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			setBbox(point1, point2, 3);
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, point1, point2);
			string s = "";
			if (ShowsCurrent)
				s = getCurrentText(current);
			if (ShowsVoltage)
				s = (s.Length > 0 ? s + ", " : "") + getVoltageText(volts[0]);
			if (Circuit.ShowValues)
				drawValues(g, s, 4);
			updateDotCount();
			drawDots(g, point1, point2, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Wire";
			arr[1] = "I = " + getCurrentText(MeasurementSign * current);
			arr[2] = "V = " + getVoltageText(volts[0]);
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? current : (n == 2 ? volts[0] : 0);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Show Current", ShowsCurrent);
			if (n == 1)
				return new EditInfo("Show Voltage", ShowsVoltage);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0)
				ShowsCurrent = ei.checkbox.Checked;
			else if (n == 1)
				ShowsVoltage = ei.checkbox.Checked;
		}
	}
}
