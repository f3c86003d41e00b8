namespace Circuit.Elements
{
	public class GroundElm : CircuitElm
	{
		public GroundElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'g'; }
	}
}
