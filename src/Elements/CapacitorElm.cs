namespace Circuit.Elements
{
	public class CapacitorElm : CircuitElm
	{
		public CapacitorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'c'; }
		public double Capacitance { get { return 1e-5; } }
	}
}
