namespace Circuit.Elements
{
	public class AdcElm : ChipElm
	{
		public AdcElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 163; }
		protected override void CreatePins() { pins = new Pin[0]; }
		protected override void execute() { }
	}
}
