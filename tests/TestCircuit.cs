using System.Globalization;
using Circuit;

namespace Circuit.Tests
{
	/// <summary>
	/// Builds a CirSim from element dump lines, as the page does from a saved circuit, and steps it.
	/// </summary>
	static class TestCircuit
	{
		public static CirSim Load (string elementLines, double timeStep = CirSim.DefaultSimTimeStep)
		{
			var sim = new CirSim (new MemoryUndoRepository ());
			sim.ReadDump ("$ 1 32 " + timeStep.ToString ("R", CultureInfo.InvariantCulture) +
				" 0 5 50 White 1024 1024 false\n" + elementLines, false);
			sim.Update (true);
			return sim;
		}

		/// <summary>
		/// Runs whole time steps until the simulated time has grown by seconds.
		/// </summary>
		public static void Run (CirSim sim, double seconds)
		{
			var end = sim.SimTime + seconds - sim.SimTimeStep / 2;
			while (sim.SimTime < end && !sim.HasError)
				sim.Update (true);
		}

		public static CircuitElm Elm (CirSim sim, int index)
		{
			return sim.GetElementAtIndex (index);
		}

		/// <summary>
		/// The dump read back into a new simulator gives the same dump.
		/// </summary>
		public static bool RoundTrips (CirSim sim)
		{
			var dump = sim.DumpCircuit ();
			var again = new CirSim (new NoCircuitRepo ());
			again.ReadDump (dump, false);
			return again.DumpCircuit () == dump;
		}
	}
}
