namespace Circuit.Elements
{
	public class TransLineElm : CircuitElm
	{
		public TransLineElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 166; }
	}
}
