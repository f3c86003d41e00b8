using System.Linq;
using Circuit;
using Xunit;

namespace Circuit.Tests
{
	public class ActiveTests
	{
		static void Edit (CirSim sim, CircuitElm e, int n, double v)
		{
			var ei = e.GetEditValues ().First (i => i.ValueIndex == n);
			ei.Value = v;
			sim.SetEditValue (ei);
		}

		static void Step (CirSim sim, double seconds)
		{
			TestCircuit.Run (sim, seconds);
			Assert.False (sim.HasError);
		}

		static CirSim Run (string lines, double seconds)
		{
			var sim = TestCircuit.Load (lines);
			Step (sim, seconds);
			return sim;
		}

		// Vin from ground (32,320) into 1 kΩ to the - input (128,192); 10 kΩ from there to the
		// output (256,224); + input (128,256) to ground through 1 kΩ.
		static string Inverting (string vin)
		{
			return "v 32 320 32 192 0 0 40 " + vin + " 0 0 0.5\nr 32 192 128 192 0 1000\n" +
				"a 128 224 256 224 0 15 -15\nr 128 192 256 224 0 10000\nr 128 256 32 320 0 1000\n";
		}

		[Fact]
		public void OpAmpInvertsTenfoldAndClipsAtItsLimit ()
		{
			var sim = Run (Inverting ("0.5"), 0.01);
			var amp = TestCircuit.Elm (sim, 2);
			Assert.Equal (-5, amp.volts[2], 0.05);

			sim = Run (Inverting ("2"), 0.01);
			amp = TestCircuit.Elm (sim, 2);
			Assert.Equal (-15, amp.volts[2], 1e-6);
			Edit (sim, amp, 1, -12);
			Step (sim, 0.01);
			Assert.Equal (-12, amp.volts[2], 1e-6);
		}

		// Anode supply 10 V for 50 ms, 0 V for the next 50 ms, through 1 kΩ; gate 5 V through 1 kΩ
		// for the first 10 ms of every 200 ms. Ground is the cathode (128,256).
		const string Scr = "v 128 256 32 64 0 2 10 5 5 0 0.5\nr 32 64 128 64 0 1000\n" +
			"169 128 64 128 256 0 0.001 0.005\nv 128 256 224 256 0 2 5 2.5 2.5 0 0.05\nr 224 256 160 256 0 1000\n";

		[Fact]
		public void ScrLatchesAfterGatePulseAndTurnsOffWhenLoadIsInterrupted ()
		{
			var sim = Run (Scr, 0.03);
			var scr = TestCircuit.Elm (sim, 2);
			Assert.InRange (scr.getCurrent (), 0.009, 0.0095);
			Step (sim, 0.04);
			Assert.Equal (0, scr.getCurrent (), 1e-9);
			Step (sim, 0.06);
			Assert.InRange (scr.getCurrent (), 0, 1e-5);

			sim = TestCircuit.Load (Scr);
			scr = TestCircuit.Elm (sim, 2);
			Edit (sim, scr, 1, 0.02);
			Step (sim, 0.03);
			Assert.InRange (scr.getCurrent (), 0, 1e-5);
		}

		// 250 V through 100 kΩ to the plate (192,96); the grid (128,128) at vg; cathode = ground.
		static double PlateCurrent (double vg, double mu)
		{
			var sim = Run ("v 192 160 32 32 0 0 40 250 0 0 0.5\nr 32 32 192 96 0 100000\n" +
				"170 128 128 192 128 0 " + mu + " 3.4E-06\nv 192 160 128 128 0 0 40 " + vg + " 0 0 0.5\n", 0.01);
			return TestCircuit.Elm (sim, 2).getCurrent ();
		}

		[Fact]
		public void TriodePlateCurrentRisesWithGridVoltage ()
		{
			double ip = PlateCurrent (-2, 100);
			// Ip = K (250 - 1e5 Ip - 200)^1.5 gives about 0.3 mA.
			Assert.InRange (ip, 2.8e-4, 3.2e-4);
			Assert.True (PlateCurrent (-1, 100) > 2 * ip);
			Assert.True (PlateCurrent (-2, 50) > 2 * ip);
		}

		// Input (128,64) fed vin from the ground post (160,96); output (128,128) into 1 kΩ.
		static string Regulator (double vin)
		{
			return "v 160 96 128 64 0 0 40 " + vin + " 0 0 0.5\n172 128 64 128 128 0 5 2\nr 128 128 160 96 0 1000\n";
		}

		[Fact]
		public void RegulatorHoldsRatedVoltageAboveDropout ()
		{
			var sim = Run (Regulator (9), 0.01);
			var reg = TestCircuit.Elm (sim, 1);
			Assert.Equal (5, reg.getVoltageDiff (), 0.1);
			Assert.Equal (0.005, TestCircuit.Elm (sim, 0).getCurrent (), 1e-4);
			Edit (sim, reg, 0, 6);
			Step (sim, 0.01);
			Assert.Equal (6, reg.getVoltageDiff (), 0.12);

			sim = Run (Regulator (6), 0.01);
			Assert.Equal (4, TestCircuit.Elm (sim, 1).getVoltageDiff (), 0.01);
		}

		// 3 V signal at (128,64); the control (160,96) at vc; switch output (128,128) into 1 kΩ.
		static CirSim Switch (double vc)
		{
			return Run ("v 32 256 128 64 0 0 40 3 0 0 0.5\n158 128 64 128 128 0 20 1E+10\n" +
				"r 128 128 32 256 0 1000\nv 32 256 160 96 0 0 40 " + vc + " 0 0 0.5\n", 0.01);
		}

		// 3 V into the common (128,128); throws (192,96) and (192,160) into 1 kΩ each.
		static CirSim Changeover (double vc)
		{
			return Run ("v 32 256 128 128 0 0 40 3 0 0 0.5\n159 128 128 192 128 0 20 1E+10\n" +
				"r 192 96 32 256 0 1000\nr 192 160 32 256 0 1000\nv 32 256 160 96 0 0 40 " + vc + " 0 0 0.5\n", 0.01);
		}

		[Fact]
		public void AnalogSwitchesFollowTheirControl ()
		{
			var sim = Switch (5);
			var sw = TestCircuit.Elm (sim, 1);
			Assert.Equal (3 * 1000 / 1020.0, sw.volts[1], 1e-6);
			Edit (sim, sw, 0, 1000);
			Step (sim, 0.01);
			Assert.Equal (1.5, sw.volts[1], 1e-6);
			Assert.Equal (0, TestCircuit.Elm (Switch (0), 1).volts[1], 1e-6);

			var high = TestCircuit.Elm (Changeover (5), 1);
			Assert.Equal (3 * 1000 / 1020.0, high.volts[1], 1e-6);
			Assert.Equal (0, high.volts[2], 1e-6);
			var low = TestCircuit.Elm (Changeover (0), 1);
			Assert.Equal (0, low.volts[1], 1e-6);
			Assert.Equal (3 * 1000 / 1020.0, low.volts[2], 1e-6);
		}

		// Coil from (128,128) to ground (192,128) driven 5 V for 50 ms, then 0 V; 5 V on the common
		// (128,96); the make (192,96) and break (192,64) contacts into 1 kΩ each.
		const string Relay = "v 192 128 128 128 0 2 10 2.5 2.5 0 0.5\nv 192 128 128 96 0 0 40 5 0 0 0.5\n" +
			"r 192 96 192 128 0 1000\nr 192 64 192 128 0 1000\n171 128 128 192 128 0 2 0.2 70 0.05 0.01\n";

		[Fact]
		public void RelayChangesOverWhileItsCoilIsEnergised ()
		{
			var sim = Run (Relay, 0.03);
			var relay = TestCircuit.Elm (sim, 4);
			Assert.Equal (5, relay.volts[3], 0.01);
			Assert.Equal (0, relay.volts[4], 1e-6);
			Step (sim, 0.06);
			Assert.Equal (0, relay.volts[3], 1e-6);
			Assert.Equal (5, relay.volts[4], 0.01);

			sim = TestCircuit.Load (Relay);
			relay = TestCircuit.Elm (sim, 4);
			Edit (sim, relay, 3, 0.1);
			Step (sim, 0.03);
			Assert.Equal (0, relay.volts[3], 1e-6);
		}

		[Fact]
		public void ActivePartsSurviveDumpAndRead ()
		{
			var sim = TestCircuit.Load ("a 64 64 192 64 0 12 -3\n169 256 64 256 128 0 0.002 0.01\n" +
				"170 320 64 384 64 0 80 2E-06\n172 448 64 448 128 0 12 1.5\n158 512 64 512 128 0 10 1E+09\n" +
				"159 576 64 640 64 0 10 1E+09\n171 704 64 768 64 0 1 0.1 50 0.02 0.005\n");
			Assert.Equal (7, sim.NumElements);
			Assert.True (TestCircuit.RoundTrips (sim));
		}
	}
}
