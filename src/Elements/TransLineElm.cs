using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A lossless transmission line in the box from point1 to point2: end A is posts 0 (top left)
	/// and 1 (bottom left), end B posts 2 (top right) and 3 (bottom right). Each end is the
	/// characteristic impedance in series with a source giving the wave that left the other end
	/// one delay ago, V + Z0·I there with I flowing into the line; a history of that value at
	/// each end, one entry a step, holds the waves on their way.
	/// </summary>
	public class TransLineElm : CircuitElm
	{
		double _delay;
		double _impedance;
		double[] _historyA, _historyB;
		int _ptr;
		int _voltSource1, _voltSource2;
		double _current2;
		double _curcount1, _curcount2;
		CircuitPoint[] _posts;

		public override string DescriptionText
		{
			get { return "Lossless line that carries a wave from one end to the other after its delay."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Transmission_line"; }
		}

		public TransLineElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_delay = st.NextDouble(1e-6);
			_impedance = st.NextDouble(75);
			allocNodes();
		}

		public override int GetTypeId() { return 166; }

		public override string dump()
		{
			return base.dump() + " " + DV(_delay) + " " + DV(_impedance);
		}

		public override int getPostCount() { return 4; }

		/// <summary>
		/// Node 4 lies between the impedance and the source at end A, node 5 at end B.
		/// </summary>
		public override int getInternalNodeCount() { return 2; }

		public override int getVoltageSourceCount() { return 2; }

		public override CircuitPoint getPost(int n) { return _posts[n]; }

		public override bool getConnection(int n1, int n2) { return (n1 < 2) == (n2 < 2); }

		/// <summary>
		/// Ten steps to the delay.
		/// </summary>
		public override double MinSimBandwidth { get { return 10 / _delay; } }

		public override void setVoltageSource(int n, int v)
		{
			if (n == 0)
				_voltSource1 = v;
			else
				_voltSource2 = v;
		}

		/// <summary>
		/// A source's current runs from its post into the line, the end's current out of it.
		/// </summary>
		public override void setCurrent(int vs, double c)
		{
			if (vs == _voltSource1)
				current = -c;
			else
				_current2 = -c;
		}

		public override void reset()
		{
			base.reset();
			current = _current2 = 0;
			_curcount1 = _curcount2 = 0;
			_historyA = _historyB = null;
		}

		public override void stamp()
		{
			int n = Math.Max(1, (int)Math.Round(_delay / Circuit.SimTimeStep));
			if (_historyA == null || _historyA.Length != n)
			{
				_historyA = new double[n];
				_historyB = new double[n];
				_ptr = 0;
			}
			Circuit.stampVoltageSource(nodes[1], nodes[4], _voltSource1);
			Circuit.stampResistor(nodes[0], nodes[4], _impedance);
			Circuit.stampVoltageSource(nodes[3], nodes[5], _voltSource2);
			Circuit.stampResistor(nodes[2], nodes[5], _impedance);
		}

		/// <summary>
		/// Records the waves leaving both ends at the last step; the oldest entry is then the one
		/// a delay old.
		/// </summary>
		public override void startIteration()
		{
			_historyA[_ptr] = volts[0] - volts[1] + _impedance * current;
			_historyB[_ptr] = volts[2] - volts[3] + _impedance * _current2;
			_ptr = (_ptr + 1) % _historyA.Length;
		}

		public override void doStep()
		{
			Circuit.updateVoltageSource(nodes[1], nodes[4], _voltSource1, _historyB[_ptr]);
			Circuit.updateVoltageSource(nodes[3], nodes[5], _voltSource2, _historyA[_ptr]);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			_posts = new[] { point1, new CircuitPoint(x, y2), new CircuitPoint(x2, y), point2 };
			setBbox(x, y, x2, y2);
		}

		protected override void draw(IGraphics g)
		{
			for (int i = 0; i != 2; i++)
			{
				var mid = interpPoint(_posts[i], _posts[i + 2], 0.5);
				setVoltageColor(g, volts[i]);
				drawThickLine(g, _posts[i], mid);
				setVoltageColor(g, volts[i + 2]);
				drawThickLine(g, mid, _posts[i + 2]);
			}
			_curcount1 = updateDotCount(current, _curcount1);
			_curcount2 = updateDotCount(_current2, _curcount2);
			var middle = interpPoint(_posts[0], _posts[2], 0.5);
			drawDots(g, _posts[0], middle, _curcount1);
			drawDots(g, _posts[2], middle, _curcount2);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Transmission Line";
			arr[1] = "Z0 = " + getUnitText(_impedance, "Ω");
			arr[2] = "Delay = " + getUnitText(_delay, "s");
			arr[3] = "V1 = " + getVoltageText(volts[0] - volts[1]);
			arr[4] = "V2 = " + getVoltageText(volts[2] - volts[3]);
			arr[5] = "I1 = " + getCurrentText(current);
			arr[6] = "I2 = " + getCurrentText(_current2);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Delay (s)", _delay);
			if (n == 1)
				return new EditInfo("Impedance (Ω)", _impedance);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (ei.Value <= 0)
				return;
			if (n == 0)
				_delay = ei.Value;
			if (n == 1)
				_impedance = ei.Value;
		}
	}
}
