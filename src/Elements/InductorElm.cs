/*
 * Simulates an inductor through an Inductor helper. stamp passes the element's two nodes to it.
 * startIteration hands it the present voltage across the element and copies its current into
 * current, and doStep lets it update its part of the solution. The symbol is drawn as four arcs,
 * each coloured by the voltage at its position.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// An inductor through the trapezoidal Inductor companion model. Its current is the one at
	/// the last solved step.
	/// </summary>
	public class InductorElm : CircuitElm
	{
		public double inductance;
		Inductor _ind;

		public override string DescriptionText
		{
			get { return "Stores energy in its magnetic field; its current changes with the voltage across it."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Inductor"; }
		}

		public InductorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			inductance = st.NextDouble(1);
			_ind = new Inductor(sim);
			_ind.setup(inductance, 0, true);
		}

		public override int GetTypeId() { return 'l'; }

		public override string dump()
		{
			return base.dump() + " " + DV(inductance);
		}

		public override void reset()
		{
			base.reset();
			_ind.reset();
			// current is cleared here because it is otherwise refreshed only in startIteration.
			current = 0;
		}

		public override void stamp()
		{
			_ind.stamp(nodes[0], nodes[1]);
		}

		public override void startIteration()
		{
			_ind.startIteration(volts[0] - volts[1]);
			// Read after the helper receives this step's voltage, so scopes and dots see the last
			// solved current.
			current = _ind.Current;
		}

		public override void doStep()
		{
			_ind.doStep();
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
			setBbox(point1, point2, 8);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			// Four half turns side by side from lead1 to lead2.
			double angle = Math.Atan2(dy, dx);
			// With the radius an eighth of the lead span, four arcs centred at (i+0.5)/4 fill the
			// span end to end.
			float r = (float)(lead1.DistanceTo(lead2) / 8);
			for (int i = 0; i != 4; i++)
			{
				var c = interpPoint(lead1, lead2, (i + 0.5) / 4);
				setVoltageColor(g, volts[0] + (volts[1] - volts[0]) * (i + 0.5) / 4);
				g.DrawArc(c.X, c.Y, r, (float)(angle + pi), (float)(angle + 2 * pi), 3);
			}
			if (Circuit.ShowValues)
				drawValues(g, getShortUnitText(inductance, "H"), 12);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Inductor";
			getBasicInfo(arr);
			arr[3] = "L = " + getUnitText(inductance, "H");
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? current : getVoltageDiff();
		}

		public override EditInfo getEditInfo(int n)
		{
			return n == 0 ? new EditInfo("Inductance (H)", inductance) : null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
			{
				inductance = ei.Value;
				// Passing the present current carries it over when the inductance is edited during
				// a run.
				_ind.setup(inductance, current, true);
			}
		}
	}
}
