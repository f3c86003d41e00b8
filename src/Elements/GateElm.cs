/*
 * Models a digital gate with posts for a variable number of inputs and one output. Each step,
 * doStep asks the subclass's calcFunction for the result, flips it when isInverting is true, and
 * sets the output's voltage source to 5 V or 0 V against ground. UpdatePoints spaces the input
 * posts and leads that draw uses. Changing the input count reallocates nodes and reruns point
 * layout.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A logic gate from point1 (input side) to point2 (output). The inputs are posts 0 to
	/// inputCount - 1, a grid step apart on the input side; the output, post inputCount, is driven
	/// to 0 or 5 V through a voltage source. Inputs read high above 2.5 V.
	/// </summary>
	public abstract class GateElm : CircuitElm
	{
		protected const int gsize = 32;

		protected int inputCount;
		protected bool lastOutput;
		protected int ww, hs2;
		protected CircuitPoint pcircle;
		protected Polygon gatePoly;
		protected CircuitPoint[] inPosts, inGates;

		protected GateElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			// Max keeps at least one input even if the saved count is 0 or negative; nodes are
			// allocated only after inputCount is set, since getPostCount depends on it.
			inputCount = Math.Max(1, st.NextInt(2));
			allocNodes();
		}

		protected abstract string getGateName();

		protected abstract bool calcFunction();

		protected virtual bool isInverting() { return false; }

		public override string dump()
		{
			return base.dump() + " " + inputCount;
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			// The leads are set ww*2 apart, and ww is capped at dn/2, so on short elements that
			// gap never exceeds the element's length.
			ww = 32;
			if (ww > dn / 2)
				ww = (int)(dn / 2);
			// Half-height of the bounding box: 3 inputs gives 32*1+16 = 48, covering posts at ±32.
			hs2 = gsize * (inputCount / 2) + gsize / 2;
			calcLeads(ww * 2);
			inPosts = new CircuitPoint[inputCount];
			inGates = new CircuitPoint[inputCount];
			// Offsets start at -inputCount/2: 3 inputs get i0 = -1, 0, 1, giving ±32 px and
			// centre.
			int i0 = -inputCount / 2;
			for (int i = 0; i != inputCount; i++, i0++)
			{
				// Even counts skip the centre line: 2 inputs go from -1, 0 to -1, 1, so they sit
				// at ±32 px.
				if (i0 == 0 && (inputCount & 1) == 0)
					i0++;
				inPosts[i] = interpPoint(point1, point2, 0, gsize * i0);
				inGates[i] = interpPoint(lead1, lead2, 0, gsize * i0);
			}
			setBbox(point1, point2, hs2);
		}

		public override int getPostCount() { return inputCount + 1; }

		public override CircuitPoint getPost(int n)
		{
			return n == inputCount ? point2 : inPosts[n];
		}

		public override int getVoltageSourceCount() { return 1; }

		public override bool getConnection(int n1, int n2) { return false; }

		public override bool hasGroundConnection(int n1) { return n1 == inputCount; }

		public override bool IsPolarityReversible { get { return false; } }

		protected bool getInput(int x)
		{
			return volts[x] > 2.5;
		}

		public override void stamp()
		{
			// Only the output is stamped, as a source from ground to its node; doStep changes just
			// its value, so the matrix layout stays fixed.
			Circuit.stampVoltageSource(0, nodes[inputCount], voltSource);
		}

		public override void doStep()
		{
			bool f = calcFunction();
			if (isInverting())
				f = !f;
			lastOutput = f;
			Circuit.updateVoltageSource(0, nodes[inputCount], voltSource, f ? 5 : 0);
		}

		public override double getVoltageDiff() { return volts[inputCount]; }

		protected override void draw(IGraphics g)
		{
			for (int i = 0; i != inputCount; i++)
			{
				setVoltageColor(g, volts[i]);
				drawThickLine(g, inPosts[i], inGates[i]);
			}
			setVoltageColor(g, volts[inputCount]);
			drawThickLine(g, lead2, point2);
			SetElementFillColor(g);
			g.FillPolygon(gatePoly);
			SetElementColor(g);
			g.DrawPolygon(gatePoly, 2);
			if (isInverting())
				g.DrawOval(pcircle.X - 5, pcircle.Y - 5, 10, 10, 2);
			updateDotCount();
			drawDots(g, lead2, point2, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = getGateName();
			arr[1] = "Vout = " + getVoltageText(volts[inputCount]);
			arr[2] = "Iout = " + getCurrentText(getCurrent());
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? volts[inputCount] : getCurrent();
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
			{
				var ei = new EditInfo("# of Inputs", inputCount, 1, 8, 1);
				ei.SetIntegral();
				return ei;
			}
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Rerunning allocNodes and SetPoints resizes nodes, inPosts and inGates for the new
			// count.
			if (n == 0 && ei.Value >= 1)
			{
				inputCount = (int)ei.Value;
				allocNodes();
				SetPoints(x, y, x2, y2);
			}
		}
	}
}
