/*
 * Draws a two-post resistor and stamps a fixed resistance between its posts, with the current
 * found by Ohm's law from the solved post voltages. UpdatePoints builds both the zigzag shape and
 * the box shape, and draw picks one according to the IsEuroResistor setting.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	public class ResistorElm : CircuitElm
	{
		const int Segments = 8;
		const int HalfWidth = 8;

		CircuitPoint[] _zigzag;
		Polygon _box;

		public double Resistance { get; private set; }

		/// <summary>
		/// Saved field: the resistance (Ω). Exactly one token is read, because subclasses read
		/// their own after it.
		/// </summary>
		public ResistorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			Resistance = st.NextDouble(GetDefaultResistance());
		}

		public override int GetTypeId() { return 'r'; }

		/// <summary>
		/// Passed as the fallback to NextDouble in the constructor; subclasses override it to
		/// change the default.
		/// </summary>
		protected virtual double GetDefaultResistance() { return 1000; }

		public override string dump()
		{
			return base.dump() + " " + DV(Resistance);
		}

		public override void stamp()
		{
			Circuit.stampResistor(nodes[0], nodes[1], Resistance);
		}

		public override void calculateCurrent()
		{
			current = (volts[0] - volts[1]) / Resistance;
		}

		/// <summary>
		/// Builds both symbols, the zigzag and the IEC box, since IsEuroResistor can change
		/// between draws.
		/// </summary>
		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
			_zigzag = new CircuitPoint[Segments + 1];
			for (int i = 0; i <= Segments; i++)
			{
				// The ends stay on the axis and the interior points alternate +8 and -8, starting
				// with +8 at i = 1, so the 9 points make 8 segments.
				int side = (i == 0 || i == Segments) ? 0 : (i % 2 == 1 ? 1 : -1);
				_zigzag[i] = interpPoint(lead1, lead2, (double)i / Segments, side * HalfWidth);
			}
			_box = createPolygon(interpPoint(lead1, lead2, 0, HalfWidth), interpPoint(lead1, lead2, 1, HalfWidth),
				interpPoint(lead1, lead2, 1, -HalfWidth), interpPoint(lead1, lead2, 0, -HalfWidth));
			setBbox(point1, point2, HalfWidth);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			if (Circuit.IsEuroResistor)
			{
				// The box has a single colour: the average of the two post voltages.
				setVoltageColor(g, (volts[0] + volts[1]) / 2);
				g.DrawPolygon(_box, 3);
			}
			else
			{
				// Each segment is coloured by the voltage part way along it.
				for (int i = 0; i != Segments; i++)
				{
					// With 0 V and 8 V at the posts, segment 0 takes 0.5 V and segment 7 takes 7.5
					// V.
					setVoltageColor(g, volts[0] + (volts[1] - volts[0]) * (i + 0.5) / Segments);
					drawThickLine(g, _zigzag[i], _zigzag[i + 1]);
				}
			}
			if (Circuit.ShowValues)
				drawValues(g, getShortUnitText(Resistance, "Ω"), HalfWidth + 8);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Resistor";
			getBasicInfo(arr);
			arr[3] = "R = " + getUnitText(Resistance, "Ω");
			arr[4] = "P = " + getUnitText(getPower(), "W");
		}

		public override bool CanScope(int n) { return n == 1 || n == 2 || n == 4; }

		public override double getScopeValue(int n)
		{
			if (n == 1)
				return current;
			if (n == 2)
				return getVoltageDiff();
			if (n == 4)
				return getPower();
			return 0;
		}

		public override EditInfo getEditInfo(int n)
		{
			return n == 0 ? new EditInfo("Resistance (Ω)", Resistance) : null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Only positive values are accepted, so an edit cannot make calculateCurrent divide by
			// zero or by a negative resistance.
			if (n == 0 && ei.Value > 0)
				Resistance = ei.Value;
		}
	}
}
