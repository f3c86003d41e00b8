namespace Circuit.Elements
{
	public class IC78xxElm : CircuitElm
	{
		public IC78xxElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 172; }
	}
}
