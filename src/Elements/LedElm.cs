using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A light-emitting diode: a diode with a forward drop of about 2 V, lit in proportion to its
	/// current up to full brightness at 10 mA. Its colour is saved as red, green and blue fractions.
	/// </summary>
	public class LedElm : DiodeElm
	{
		const int cr = 12;

		static readonly string[] colorNames = { "Red", "Green", "Blue" };

		double[] color;
		CircuitPoint center;

		public override string DescriptionText
		{
			get { return "Diode that glows when current flows through it."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Light-emitting_diode"; }
		}

		public LedElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
			color = new[] { st.NextDouble(0), st.NextDouble(1), st.NextDouble(0) };
		}

		protected override double getDefaultDrop() { return 2; }

		public override int GetTypeId() { return 164; }

		public override string dump()
		{
			return base.dump() + " " + DV(color[0]) + " " + DV(color[1]) + " " + DV(color[2]);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			center = interpPoint(point1, point2, 0.5);
			setBbox(point1, point2, cr);
		}

		/// <summary>
		/// The theme's dim colour blended towards the LED's own colour, shown as bright as the
		/// theme's lit colour, by the current's share of 10 mA.
		/// </summary>
		Color getLitColor()
		{
			var dim = Circuit.Theme.LedDimColor;
			var lit = Circuit.Theme.LedLitColor;
			double w = Math.Max(0, Math.Min(1, current / 0.01));
			double m = Math.Max(lit.Red, Math.Max(lit.Green, lit.Blue));
			return new Color((int)(dim.Red + (color[0] * m - dim.Red) * w),
				(int)(dim.Green + (color[1] * m - dim.Green) * w),
				(int)(dim.Blue + (color[2] * m - dim.Blue) * w));
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			g.SetColor(getLitColor());
			g.FillOval(center.X - cr, center.Y - cr, cr * 2, cr * 2);
			SetElementColor(g);
			g.DrawOval(center.X - cr, center.Y - cr, cr * 2, cr * 2, 2);
			drawDiode(g);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			arr[0] = "LED";
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n >= 1 && n <= 3)
			{
				var ei = new EditInfo(colorNames[n - 1] + " Value (0-1)", color[n - 1], 0, 1, 0.1);
				ei.SetDimensionless();
				return ei;
			}
			return base.getEditInfo(n);
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n >= 1 && n <= 3)
				color[n - 1] = Math.Max(0, Math.Min(1, ei.Value));
			else
				base.setEditValue(n, ei);
		}
	}
}
