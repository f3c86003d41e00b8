/*
 * Models a logic-controlled switch as a resistor that the simulator stamps again on each step.
 * stamp marks the switched posts non-linear, doStep reads the control voltage and stamps the on-
 * or off-resistance between posts 0 and 1, and calculateCurrent makes the same choice to get the
 * current. A control change clears Circuit.converged so the solve repeats with the new resistance.
 * The control is the last post, so a subclass that adds posts, like the changeover switch, reuses
 * readControl unchanged.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A switch from post 0 (point1) to post 1 (point2), closed with the on-resistance while its
	/// control post, one grid step beside the middle, reads logic high (above 2.5 V), and open with
	/// the off-resistance otherwise.
	/// </summary>
	public class AnalogSwitchElm : CircuitElm
	{
		/// <summary>
		/// Grid step used for the leads, the control's offset from the line and the bounding box.
		/// </summary>
		protected const int gsize = 32;

		protected double onResistance, offResistance;
		protected bool closed;
		protected CircuitPoint control, controlLead, armEnd;

		public override string DescriptionText
		{
			get { return "Switch controlled by the logic level of its control input."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Analogue_switch"; }
		}

		public AnalogSwitchElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			// Read in the order dump writes them: on-resistance, then off-resistance.
			onResistance = st.NextDouble(20);
			offResistance = st.NextDouble(1e10);
		}

		public override int GetTypeId() { return 158; }

		public override string dump()
		{
			return base.dump() + " " + DV(onResistance) + " " + DV(offResistance);
		}

		protected int controlPost { get { return getPostCount() - 1; } }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(gsize);
			// The control post sits gsize beside the midpoint, and its lead stops a quarter of
			// gsize from the line.
			control = interpPoint(point1, point2, .5, gsize);
			controlLead = interpPoint(point1, point2, .5, gsize / 4);
			armEnd = interpPoint(lead1, lead2, 1, gsize / 2);
			setBbox(point1, point2, gsize);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == controlPost ? control : base.getPost(n);
		}

		public override bool nonLinear() { return true; }

		/// <summary>
		/// The control post is joined to neither switched post through this element.
		/// </summary>
		public override bool getConnection(int n1, int n2)
		{
			return n1 != controlPost && n2 != controlPost;
		}

		public override bool IsPolarityReversible { get { return false; } }

		public override void stamp()
		{
			// Only the switched posts are marked non-linear, because their resistance follows the
			// control; the control post stamps nothing.
			for (int i = 0; i != controlPost; i++)
				Circuit.stampNonLinear(nodes[i]);
		}

		/// <summary>
		/// Reads the control level; a change makes the simulator solve again.
		/// </summary>
		protected void readControl()
		{
			// 3 V closes the switch, while exactly 2.5 V leaves it open.
			bool c = volts[controlPost] > 2.5;
			if (c != closed)
				Circuit.converged = false;
			closed = c;
		}

		public override void doStep()
		{
			readControl();
			Circuit.stampResistor(nodes[0], nodes[1], closed ? onResistance : offResistance);
		}

		public override void calculateCurrent()
		{
			current = (volts[0] - volts[1]) / (closed ? onResistance : offResistance);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			SetElementColor(g);
			// An open switch draws its arm toward armEnd, half a grid step off the line.
			drawThickLine(g, lead1, closed ? lead2 : armEnd);
			setVoltageColor(g, volts[controlPost]);
			drawThickLine(g, control, controlLead);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Analog Switch";
			getBasicInfo(arr);
			arr[3] = closed ? "closed" : "open";
		}

		/// <summary>
		/// Only current (1) and voltage (2) can be scoped.
		/// </summary>
		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? getCurrent() : getVoltageDiff();
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("On Resistance (Ω)", onResistance);
			if (n == 1)
				return new EditInfo("Off Resistance (Ω)", offResistance);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Zero or negative resistances are ignored and the old value kept, so calculateCurrent
			// never divides by zero.
			if (n == 0 && ei.Value > 0)
				onResistance = ei.Value;
			else if (n == 1 && ei.Value > 0)
				offResistance = ei.Value;
		}
	}
}
