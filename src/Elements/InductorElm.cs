namespace Circuit.Elements
{
	public class InductorElm : CircuitElm
	{
		public InductorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'l'; }
		public double inductance = 1;
	}
}
