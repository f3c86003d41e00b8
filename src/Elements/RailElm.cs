namespace Circuit.Elements
{
	public class RailElm : VoltageElm
	{
		public RailElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 'R'; }
	}
}
