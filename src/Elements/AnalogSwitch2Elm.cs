using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// The changeover analog switch: post 0 the common (point1), posts 1 and 2 the throws one grid
	/// step either side of point2, post 3 the control. A high control joins the common to post 1, a
	/// low one to post 2; the other throw sees the off-resistance.
	/// </summary>
	public class AnalogSwitch2Elm : AnalogSwitchElm
	{
		CircuitPoint[] _throws, _throwLeads;

		public AnalogSwitch2Elm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 159; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			_throws = new CircuitPoint[2];
			_throwLeads = new CircuitPoint[2];
			for (int i = 0; i != 2; i++)
			{
				int side = i == 0 ? gsize : -gsize;
				_throws[i] = interpPoint(point1, point2, 1, side);
				_throwLeads[i] = interpPoint(lead1, lead2, 1, side / 2);
			}
			setBbox(point1, point2, gsize);
		}

		public override int getPostCount() { return 4; }

		public override CircuitPoint getPost(int n)
		{
			return n == 0 ? point1 : n == 3 ? control : _throws[n - 1];
		}

		public override void doStep()
		{
			readControl();
			Circuit.stampResistor(nodes[0], nodes[1], closed ? onResistance : offResistance);
			Circuit.stampResistor(nodes[0], nodes[2], closed ? offResistance : onResistance);
		}

		public override void calculateCurrent()
		{
			current = (volts[0] - volts[1]) / (closed ? onResistance : offResistance) +
				(volts[0] - volts[2]) / (closed ? offResistance : onResistance);
		}

		public override double getVoltageDiff() { return volts[0] - volts[closed ? 1 : 2]; }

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
			drawThickLine(g, lead1, _throwLeads[closed ? 0 : 1]);
			setVoltageColor(g, volts[3]);
			drawThickLine(g, control, controlLead);
			updateDotCount();
			drawDots(g, point1, lead1, curcount);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			arr[0] = "Analog Changeover Switch";
			arr[3] = closed ? "common to throw 1" : "common to throw 2";
		}
	}
}
