using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A voltmeter between its posts: it stamps nothing and joins nothing, so no current flows
	/// through it, and it shows the voltage of post 0 over post 1.
	/// </summary>
	public class ProbeElm : CircuitElm
	{
		public ProbeElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'p'; }

		public override bool getConnection(int n1, int n2) { return false; }

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
			setBbox(point1, point2, 16);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			var c = interpPoint(lead1, lead2, 0.5);
			SetElementFillColor(g);
			g.FillRect(c.X - 16, c.Y - 12, 32, 24);
			SetElementColor(g);
			g.DrawRoundedRect(c.X - 16, c.Y - 12, 32, 24, 4, 2);
			g.SetColor(Circuit.Theme.ElementTextColor);
			drawCenteredText(g, getShortUnitText(getVoltageDiff(), "V"), c.X, c.Y, true, true);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Voltmeter";
			arr[1] = "V = " + getVoltageText(MeasurementSign * getVoltageDiff());
		}

		public override bool CanScope(int n) { return n == 1; }

		public override double getScopeValue(int n) { return n == 1 ? getVoltageDiff() : 0; }
	}
}
