using System.Collections.Generic;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A switch that is a 0 V voltage source between its posts when closed and no connection at
	/// all when open.
	/// </summary>
	public class SwitchElm : CircuitElm
	{
		/// <summary>
		/// 0 closed, 1 open; for a changeover switch, the throw in use.
		/// </summary>
		protected int position;

		/// <summary>
		/// Saved field: the position.
		/// </summary>
		public SwitchElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			position = st.NextInt(0);
		}

		public override int GetTypeId() { return 's'; }

		public override string dump()
		{
			return base.dump() + " " + position;
		}

		/// <summary>
		/// Flips the switch on a tap. elms is the circuit's element list, which a single switch
		/// does not need.
		/// </summary>
		public virtual void toggle(List<CircuitElm> elms)
		{
			position = 1 - position;
		}

		public override int getVoltageSourceCount() { return position == 0 ? 1 : 0; }
		public override bool getConnection(int n1, int n2) { return position == 0; }
		public override bool isWire() { return position == 0; }

		public override void stamp()
		{
			if (position == 0)
				Circuit.stampVoltageSource(nodes[0], nodes[1], voltSource, 0);
			else
				current = 0;
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
			setBbox(point1, point2, 16);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			SetElementColor(g);
			// An open lever points 16 pixels off the line.
			drawThickLine(g, lead1, position == 0 ? lead2 : interpPoint(lead1, lead2, 1, 16));
			if (Circuit.ShowValues)
				drawValues(g, "", 20);
			if (position == 0)
				doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Switch";
			getBasicInfo(arr);
			arr[3] = position == 0 ? "closed" : "open";
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? current : (n == 2 ? getVoltageDiff() : 0);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n != 0)
				return null;
			var ei = new EditInfo("Position");
			ei.Choice = new Choice(PositionNames);
			ei.Choice.SelectedIndex = position;
			return ei;
		}

		protected virtual string[] PositionNames { get { return new[] { "Closed", "Open" }; } }

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Choice.SelectedIndex >= 0)
				position = ei.Choice.SelectedIndex;
		}
	}
}
