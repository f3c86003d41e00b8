/*
 * Models a potentiometer as two resistors that meet at the wiper node: post 0 to post 2, and post
 * 2 to post 1. stamp turns the slider position into the two resistances, and calculateCurrent
 * derives both resistor currents from the solved voltages. UpdatePoints places the slider arrow at
 * the same fraction along the body, so an edit to the position also moves the arrow.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A potentiometer: posts 0 and 1 are the ends, post 2 the wiper beside the middle. The
	/// position is the fraction of the resistance from post 0 to the wiper, and the slider is
	/// drawn that far along the body from post 0.
	/// </summary>
	public class PotElm : CircuitElm
	{
		double _maxResistance;
		double _position;
		double _resistance1, _resistance2;
		double _current1, _current2;
		double _curcount1, _curcount2, _curcount3;
		CircuitPoint _post3, _corner, _arrowTip;
		CircuitPoint[] _zigzag;
		Polygon _arrow;

		public override string DescriptionText
		{
			get { return "Resistor with a sliding contact that divides it in two."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Potentiometer"; }
		}

		public PotElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_maxResistance = st.NextDouble(1000);
			// Clamped to 0..1 so neither half of the resistance can go negative.
			_position = Math.Max(0, Math.Min(1, st.NextDouble(0.5)));
			allocNodes();
		}

		public override int GetTypeId() { return 167; }

		public override string dump()
		{
			return base.dump() + " " + DV(_maxResistance) + " " + DV(_position);
		}

		public override int getPostCount() { return 3; }

		public override CircuitPoint getPost(int n)
		{
			return n == 2 ? _post3 : base.getPost(n);
		}

		public override void stamp()
		{
			// A slider at an end leaves a milliohm rather than a short.
			_resistance1 = Math.Max(1e-3, _maxResistance * _position);
			// For 1000 Ω at position 0.25 the halves are 250 Ω and 750 Ω; at position 1 this half
			// would be 0 and is raised to 1e-3 Ω.
			_resistance2 = Math.Max(1e-3, _maxResistance * (1 - _position));
			Circuit.stampResistor(nodes[0], nodes[2], _resistance1);
			Circuit.stampResistor(nodes[2], nodes[1], _resistance2);
		}

		public override void calculateCurrent()
		{
			// Not stamped yet.
			if (_resistance1 == 0)
				return;
			// _current1 flows from post 0 into the wiper node and _current2 flows from the wiper
			// node to post 1; current reports only the first half.
			_current1 = (volts[0] - volts[2]) / _resistance1;
			_current2 = (volts[2] - volts[1]) / _resistance2;
			current = _current1;
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
			_post3 = interpPoint(point1, point2, 0.5, 32);
			_zigzag = newPointArray(9);
			// Nine points make eight segments, with side offsets 0, 6, 0, -6 repeating, so the
			// zigzag ends back on the axis at lead2.
			for (int i = 0; i != 9; i++)
				interpPoint(lead1, lead2, _zigzag[i], i / 8.0, i % 2 == 0 ? 0 : (i % 4 == 1 ? 6 : -6));
			// The slider bends at the wiper's side offset of 32, at the position's fraction along
			// the body, and points back in to offset 8.
			_corner = interpPoint(lead1, lead2, _position, 32);
			_arrowTip = interpPoint(lead1, lead2, _position, 8);
			// 4 / dn turns 4 pixels into a fraction of the length, so the arrow base stays 8
			// pixels wide whatever the element's length.
			var a1 = interpPoint(lead1, lead2, _position - 4 / dn, 14);
			var a2 = interpPoint(lead1, lead2, _position + 4 / dn, 14);
			_arrow = createPolygon(_arrowTip, a1, a2);
			setBbox(point1, point2, 32);
		}

		protected override void draw(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, point1, lead1);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, lead2, point2);
			for (int i = 0; i != 8; i++)
			{
				setVoltageColor(g, volts[0] + (volts[1] - volts[0]) * (i + 0.5) / 8);
				drawThickLine(g, _zigzag[i], _zigzag[i + 1]);
			}
			setVoltageColor(g, volts[2]);
			drawThickLine(g, _post3, _corner);
			drawThickLine(g, _corner, _arrowTip);
			g.FillPolygon(_arrow);
			if (Circuit.ShowValues)
				drawValues(g, getShortUnitText(_maxResistance, "Ω"), -16);
			_curcount1 = updateDotCount(_current1, _curcount1);
			_curcount2 = updateDotCount(_current2, _curcount2);
			// I2 - I1 is the current that enters the body through the wiper post, drawn along the
			// wiper lead.
			_curcount3 = updateDotCount(_current2 - _current1, _curcount3);
			drawDots(g, point1, lead1, _curcount1);
			drawDots(g, lead2, point2, _curcount2);
			drawDots(g, _post3, _corner, _curcount3);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Potentiometer";
			arr[1] = "Vd = " + getVoltageText(getVoltageDiff());
			arr[2] = "R1 = " + getUnitText(_resistance1, "Ω");
			arr[3] = "R2 = " + getUnitText(_resistance2, "Ω");
			arr[4] = "I1 = " + getCurrentText(_current1);
			arr[5] = "I2 = " + getCurrentText(_current2);
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Resistance (Ω)", _maxResistance);
			if (n == 1)
				return new EditInfo("Slider Position", _position, 0, 1, 0.01);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Only positive resistances are accepted; the new value reaches the circuit when stamp
			// next runs.
			if (n == 0 && ei.Value > 0)
				_maxResistance = ei.Value;
			if (n == 1)
			{
				_position = Math.Max(0, Math.Min(1, ei.Value));
				// Rebuilds the geometry because the slider's place depends on the position; the
				// resistances themselves still come from stamp.
				UpdatePoints();
			}
		}
	}
}
