using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Two coupled windings in the box from point1 to point2: the primary from post 0 (top left)
	/// to post 1 (bottom left), the secondary from post 2 (top right) to post 3 (bottom right),
	/// both dotted at the top. The secondary inductance is the primary's times the turns ratio
	/// squared, the mutual inductance the coupling times the root of their product. Integrated by
	/// the trapezoidal rule: each step a conductance matrix dt/2·L⁻¹ and two current sources
	/// carrying over the last step.
	/// </summary>
	public class TransformerElm : CircuitElm
	{
		double _inductance;
		double _ratio;
		double _coupling;
		double _g11, _g12, _g22;
		double _curSource1, _curSource2;
		double _current1, _current2;
		double _curcount1, _curcount2;
		CircuitPoint[] _posts;
		CircuitPoint[] _coilEnds;
		CircuitPoint[] _core;

		public override string DescriptionText
		{
			get { return "Two coupled coils that step an alternating voltage up or down by their turns ratio."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Transformer"; }
		}

		public TransformerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_inductance = st.NextDouble(4);
			_ratio = st.NextDouble(1);
			_coupling = st.NextDouble(0.999);
			allocNodes();
		}

		public override int GetTypeId() { return 'T'; }

		public override string dump()
		{
			return base.dump() + " " + DV(_inductance) + " " + DV(_ratio) + " " + DV(_coupling);
		}

		public override int getPostCount() { return 4; }

		public override CircuitPoint getPost(int n) { return _posts[n]; }

		/// <summary>
		/// Only posts of the same winding are joined.
		/// </summary>
		public override bool getConnection(int n1, int n2) { return (n1 < 2) == (n2 < 2); }

		public override void reset()
		{
			base.reset();
			current = _current1 = _current2 = _curSource1 = _curSource2 = 0;
			_curcount1 = _curcount2 = 0;
		}

		public override void stamp()
		{
			double l1 = _inductance;
			double l2 = _inductance * _ratio * _ratio;
			double m = _coupling * Math.Sqrt(l1 * l2);
			double h = Circuit.SimTimeStep / (2 * (l1 * l2 - m * m));
			_g11 = l2 * h;
			_g12 = -m * h;
			_g22 = l1 * h;
			Circuit.stampConductance(nodes[0], nodes[1], _g11);
			Circuit.stampVCCurrentSource(nodes[0], nodes[1], nodes[2], nodes[3], _g12);
			Circuit.stampVCCurrentSource(nodes[2], nodes[3], nodes[0], nodes[1], _g12);
			Circuit.stampConductance(nodes[2], nodes[3], _g22);
			for (int i = 0; i != 4; i++)
				Circuit.stampRightSide(nodes[i]);
		}

		/// <summary>
		/// Takes the winding currents of the last step and sets the sources for the next.
		/// </summary>
		public override void startIteration()
		{
			double v1 = volts[0] - volts[1];
			double v2 = volts[2] - volts[3];
			double i1 = _g11 * v1 + _g12 * v2;
			double i2 = _g12 * v1 + _g22 * v2;
			current = _current1 = i1 + _curSource1;
			_current2 = i2 + _curSource2;
			_curSource1 = _current1 + i1;
			_curSource2 = _current2 + i2;
		}

		public override void doStep()
		{
			Circuit.stampCurrentSource(nodes[0], nodes[1], _curSource1);
			Circuit.stampCurrentSource(nodes[2], nodes[3], _curSource2);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			_posts = new[] { point1, new CircuitPoint(x, y2), new CircuitPoint(x2, y), point2 };
			_coilEnds = new[] { interpPoint(point1, _posts[2], 0.3), interpPoint(_posts[1], point2, 0.3),
				interpPoint(point1, _posts[2], 0.7), interpPoint(_posts[1], point2, 0.7) };
			_core = new[] { interpPoint(point1, _posts[2], 0.45), interpPoint(_posts[1], point2, 0.45),
				interpPoint(point1, _posts[2], 0.55), interpPoint(_posts[1], point2, 0.55) };
			setBbox(x, y, x2, y2);
		}

		protected override void draw(IGraphics g)
		{
			for (int i = 0; i != 4; i++)
			{
				setVoltageColor(g, volts[i]);
				drawThickLine(g, _posts[i], _coilEnds[i]);
			}
			drawCoil(g, _coilEnds[0], _coilEnds[1], volts[0], volts[1], -1);
			drawCoil(g, _coilEnds[2], _coilEnds[3], volts[2], volts[3], 1);
			SetElementColor(g);
			drawThickLine(g, _core[0], _core[1]);
			drawThickLine(g, _core[2], _core[3]);
			_curcount1 = updateDotCount(_current1, _curcount1);
			_curcount2 = updateDotCount(_current2, _curcount2);
			drawDots(g, _posts[0], _coilEnds[0], _curcount1);
			drawDots(g, _coilEnds[1], _posts[1], _curcount1);
			drawDots(g, _posts[2], _coilEnds[2], _curcount2);
			drawDots(g, _coilEnds[3], _posts[3], _curcount2);
			drawPosts(g);
		}

		/// <summary>
		/// Four half turns from a to b, bulging to the side s (-1 left, 1 right).
		/// </summary>
		void drawCoil(IGraphics g, CircuitPoint a, CircuitPoint b, double va, double vb, int s)
		{
			double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
			float r = (float)(a.DistanceTo(b) / 8);
			float start = (float)(s < 0 ? angle : angle + pi);
			for (int i = 0; i != 4; i++)
			{
				var c = interpPoint(a, b, (i + 0.5) / 4);
				setVoltageColor(g, va + (vb - va) * (i + 0.5) / 4);
				g.DrawArc(c.X, c.Y, r, start, start + (float)pi, 3);
			}
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Transformer";
			arr[1] = "L = " + getUnitText(_inductance, "H");
			arr[2] = "Ratio = 1:" + getShortUnitText(_ratio, "");
			arr[3] = "Vd1 = " + getVoltageText(volts[0] - volts[1]);
			arr[4] = "Vd2 = " + getVoltageText(volts[2] - volts[3]);
			arr[5] = "I1 = " + getCurrentText(_current1);
			arr[6] = "I2 = " + getCurrentText(_current2);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Primary Inductance (H)", _inductance);
			if (n == 1)
				return new EditInfo("Ratio", _ratio);
			if (n == 2)
				return new EditInfo("Coupling Coefficient", _coupling, 0, 1, 0.001);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (ei.Value <= 0)
				return;
			if (n == 0)
				_inductance = ei.Value;
			if (n == 1)
				_ratio = ei.Value;
			// Full coupling would leave the inductance matrix singular.
			if (n == 2 && ei.Value < 1)
				_coupling = ei.Value;
		}
	}
}
