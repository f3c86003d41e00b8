namespace Circuit.Elements
{
	public class LedElm : DiodeElm
	{
		public LedElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 164; }
	}
}
