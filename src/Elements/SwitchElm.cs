namespace Circuit.Elements
{
	public class SwitchElm : CircuitElm
	{
		public SwitchElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 's'; }
		public virtual void toggle(System.Collections.Generic.List<CircuitElm> elms) { }
	}
}
