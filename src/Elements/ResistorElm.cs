namespace Circuit.Elements
{
	public class ResistorElm : CircuitElm
	{
		public ResistorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
		}

		public override int GetTypeId() { return 'r'; }
		public virtual double Resistance { get { return GetDefaultResistance(); } }
		protected virtual double GetDefaultResistance() { return 1000; }
	}
}
