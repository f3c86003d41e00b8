namespace Circuit.Elements
{
	public class AnalogSwitch2Elm : AnalogSwitchElm
	{
		public AnalogSwitch2Elm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId() { return 159; }
	}
}
