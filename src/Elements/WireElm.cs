namespace Circuit.Elements
{
	public class WireElm : CircuitElm
	{
		public WireElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'w'; }
		public bool IsAutoRouted, ShowsCurrent, ShowsVoltage;
		public bool ContainsPoint(CircuitPoint p) { return false; }
	}
}
