/*
 * Checks sources, switches and simpler parts against Ohm's law, waveform formulas and expected
 * info text, and checks that the simulator reports bad topologies. Elements are picked by their
 * dump index. Edits go through the simulator's GetEditValue and SetEditValue, and the run is then
 * repeated. The last test loads one of each part and checks that its dump reads back unchanged.
 */
using System.Linq;
using Circuit;
using Circuit.Elements;
using Xunit;

namespace Circuit.Tests
{
	public class SourcesAndSwitchesTests
	{
		/// <summary>
		/// getInfo fills a 20-slot array, so tests can index the lines they expect.
		/// </summary>
		static string[] Info (CircuitElm e)
		{
			var arr = new string[20];
			e.getInfo (arr);
			return arr;
		}

		// A 10 V source (positive post at the top) and a loop back along the bottom.
		const string Source10V = "v 64 192 64 64 0 0 40 10 0 0 0.5\n";

		[Fact]
		public void DividerFollowsOhmsLawAndItsEditedResistor ()
		{
			var sim = TestCircuit.Load (Source10V +
				"r 64 64 160 64 0 1000\nr 160 64 160 192 0 1000\nw 160 192 64 192 0");
			TestCircuit.Run (sim, 0.01);
			var upper = TestCircuit.Elm (sim, 1);
			var lower = TestCircuit.Elm (sim, 2);
			// Equal resistors split 10 V in half: 5 V sits on the lower one's first post, and
			// 10/2000 = 5 mA flows through the upper.
			Assert.Equal (5, lower.volts[0], 6);
			Assert.Equal (0.005, upper.getCurrent (), 9);
			var info = Info (upper);
			Assert.Equal ("Resistor", info[0]);
			Assert.Equal ("I = 5 mA", info[1]);
			Assert.Equal ("Vd = 5 V", info[2]);

			var ei = sim.GetEditValue (lower, 0);
			ei.Value = 2000;
			sim.SetEditValue (ei);
			sim.EndEdit ();
			TestCircuit.Run (sim, 0.01);
			// After the edit and EndEdit, the lower resistor is 2 kΩ, so its share is 10·2000/3000
			// ≈ 6.667 V.
			Assert.Equal (10 * 2000 / 3000.0, lower.volts[0], 6);
		}

		[Fact]
		public void RailAndCurrentSourceDriveTheirResistors ()
		{
			var sim = TestCircuit.Load (
				"R 64 64 64 32 0 0 40 5 0 0 0.5\nr 64 64 64 160 0 1000\ng 64 160 64 192 0\n" +
				"i 256 160 256 64 0 0.01\nr 256 64 256 160 0 1000\ng 256 160 256 192 0");
			TestCircuit.Run (sim, 0.01);
			// The rail's 5 V across 1 kΩ gives 5 mA. The 0.01 A current source forces 10 V across
			// its 1 kΩ resistor.
			Assert.Equal (0.005, TestCircuit.Elm (sim, 0).getCurrent (), 9);
			Assert.Equal (0.005, TestCircuit.Elm (sim, 1).getCurrent (), 9);
			Assert.Equal (10, TestCircuit.Elm (sim, 3).getVoltageDiff (), 6);
			Assert.Equal (10, TestCircuit.Elm (sim, 4).volts[0], 6);
		}

		[Fact]
		public void GroundsMayShareANodeOrBeJoinedByWires ()
		{
			var sim = TestCircuit.Load (
				"R 64 64 64 32 0 0 40 5 0 0 0.5\nr 64 64 64 160 0 1000\ng 64 160 64 192 0\n" +
				"g 64 160 96 160 0\nw 64 160 160 160 0\ng 160 160 160 192 0");
			TestCircuit.Run (sim, 0.01);
			// Two grounds on one point and a third reached by a wire must raise no error and leave
			// the 5 mA unchanged.
			Assert.False (sim.HasError);
			Assert.Equal (0.005, TestCircuit.Elm (sim, 1).getCurrent (), 6);
		}

		[Fact]
		public void AcAndSquareSourcesFollowTheirWaveforms ()
		{
			var sim = TestCircuit.Load (
				"v 64 192 64 64 0 1 1\nr 64 64 64 192 0 1000\ng 64 192 64 224 0\n" +
				"v 160 192 160 64 0 2 1 2.5 2.5 0 0.5\nr 160 64 160 192 0 1000\ng 160 192 160 224 0",
				1 / 1024.0);
			var ac = TestCircuit.Elm (sim, 0);
			var square = TestCircuit.Elm (sim, 3);
			// Each step uses the time at its start, one step before SimTime.
			foreach (var t in new[] { 0.25, 0.5, 0.75, 1.25, 1.75 }) {
				// Run is given the time left to each target. At 0.75 the reading comes from 0.75 −
				// 1/1024 ≈ 0.749, in the square wave's low half; at 0.5 it comes from about 0.499,
				// which is still high.
				TestCircuit.Run (sim, t - sim.SimTime);
				var time = sim.SimTime - sim.SimTimeStep;
				Assert.Equal (5 * System.Math.Sin (2 * System.Math.PI * time), ac.getVoltageDiff (), 6);
				Assert.Equal (time % 1 < 0.5 ? 5 : 0, square.getVoltageDiff (), 6);
			}
		}

		[Fact]
		public void SwitchesTurnAndMoveTheCurrent ()
		{
			var sim = TestCircuit.Load ("v 64 192 64 64 0 0 40 5 0 0 0.5\n" +
				"s 64 64 160 64 0 1\nr 160 64 160 192 0 1000\nw 160 192 64 192 0");
			var sw = (SwitchElm)TestCircuit.Elm (sim, 1);
			var r = TestCircuit.Elm (sim, 2);
			Assert.Equal (0, r.getCurrent (), 9);
			// DoSwitchDown flips the switch, and one Update solves again before the current is
			// read. The first press closes the switch for 5 V/1 kΩ = 5 mA, and the second opens
			// it.
			sim.DoSwitchDown (sw);
			sim.Update (true);
			Assert.Equal (0.005, r.getCurrent (), 9);
			sim.DoSwitchDown (sw);
			sim.Update (true);
			Assert.Equal (0, r.getCurrent (), 9);

			// Throw 1 at (128, 32), throw 2 at (128, 96).
			sim = TestCircuit.Load ("v 64 192 64 64 0 0 40 5 0 0 0.5\nS 64 64 128 64 0 0\n" +
				"r 128 32 224 32 0 1000\nr 128 96 224 96 0 1000\nw 224 32 224 96 0\nw 224 96 224 192 0\nw 224 192 64 192 0");
			var sw2 = (SwitchElm)TestCircuit.Elm (sim, 1);
			var ra = TestCircuit.Elm (sim, 2);
			var rb = TestCircuit.Elm (sim, 3);
			// The two-way switch starts on throw 1, so only ra carries 5 mA until the switch is
			// flipped.
			Assert.Equal (0.005, ra.getCurrent (), 9);
			Assert.Equal (0, rb.getCurrent (), 9);
			sim.DoSwitchDown (sw2);
			sim.Update (true);
			Assert.Equal (0, ra.getCurrent (), 9);
			Assert.Equal (0.005, rb.getCurrent (), 9);
		}

		[Fact]
		public void LoopsAndOpenCurrentSourcesAreReported ()
		{
			var sim = TestCircuit.Load (Source10V + "w 64 64 64 192 0");
			// Each error is reported on element 0, with its own message.
			Assert.True (sim.HasError);
			Assert.Equal ("Voltage source/wire loop with no resistance!", TestCircuit.Elm (sim, 0).ErrorMessage);

			sim = TestCircuit.Load ("i 64 192 64 64 0 0.01\nr 64 64 160 64 0 1000");
			Assert.True (sim.HasError);
			Assert.Equal ("No path for current source!", TestCircuit.Elm (sim, 0).ErrorMessage);
		}

		[Fact]
		public void SweepAntennaProbeAndText ()
		{
			var sim = TestCircuit.Load (
				"165 64 64 64 32 0 20 1000 0.1 5\nr 64 64 64 160 0 1000\ng 64 160 64 192 0\n" +
				"A 160 64 160 32 0 5\nr 160 64 160 160 0 1000\ng 160 160 160 192 0\n" +
				"v 256 192 256 64 0 0 40 6 0 0 0.5\nr 256 64 352 64 0 1000\nr 352 64 352 192 0 2000\n" +
				"w 352 192 256 192 0\np 352 64 352 192 0\nx 64 320 96 320 9 24 two%20words");
			var sweep = TestCircuit.Elm (sim, 0);
			var antenna = TestCircuit.Elm (sim, 3);
			// Scope value 3 is the sweep's present frequency, and its info text starts at 20 Hz.
			Assert.True (sweep.CanScope (3));
			Assert.StartsWith ("f = 20 Hz", Info (sweep)[3]);
			var samples = new System.Collections.Generic.List<double> ();
			for (int i = 0; i < 400; i++) {
				sim.Update (true);
				samples.Add (antenna.volts[0]);
			}
			// The last step started at 98% of the 0.1 s sweep.
			var start = sim.SimTime - sim.SimTimeStep;
			Assert.InRange (start, 0.097, 0.099);
			// The frequency grows linearly by 980 Hz over the 0.1 s sweep. At 0.098 s it is 20 +
			// 980·0.98 ≈ 980.4 Hz.
			Assert.Equal (20 + 980 * start / 0.1, sweep.getScopeValue (3), 6);
			Assert.True (samples.Max () - samples.Min () > 1);
			Assert.All (samples, v => Assert.InRange (v, -5, 5));

			var probe = TestCircuit.Elm (sim, 10);
			// 6 V across 1 kΩ and 2 kΩ in series drives 2 mA, so the probe across the 2 kΩ reads 4
			// V.
			Assert.Equal ("V = 4 V", Info (probe)[1]);
			Assert.Equal (0.002, TestCircuit.Elm (sim, 7).getCurrent (), 9);

			var text = TestCircuit.Elm (sim, 11);
			// The %20 in the dump is shown as a space.
			Assert.Equal ("two words", Info (text)[1]);
			var ei = sim.GetEditValue (text, 0);
			ei.textf.Text = "new label";
			sim.SetEditValue (ei);
			// A fresh simulator reads the dump back to show that the edited label was written out.
			var again = new CirSim (new NoCircuitRepo ());
			again.ReadDump (sim.DumpCircuit (), false);
			Assert.Equal ("new label", Info (TestCircuit.Elm (again, 11))[1]);
		}

		[Fact]
		public void EveryPartRoundTrips ()
		{
			var sim = TestCircuit.Load (
				"v 64 192 64 64 0 3 50 2 1 90 0.25\nR 160 64 160 32 0 5 100 3 0 0 0.5\n" +
				"165 224 64 224 32 0 10 500 0.2 2\nA 288 64 288 32 0 0.5\ni 352 192 352 64 0 0.002\n" +
				"r 64 64 160 64 0 4700\ns 64 256 160 256 0 1\nS 64 320 128 320 0 1\np 224 192 224 256 0\n" +
				"g 64 192 64 224 0\nw 160 64 224 64 3\nx 64 416 96 416 9 12 a%20b\n" +
				"x 64 480 96 480 0 16 plain words\nE 192 640 192 704 0 75 2.192");
			// Fourteen dump lines give 14 elements. The speaker's fourth info line carries its 75
			// Ω.
			Assert.Equal (14, sim.NumElements);
			Assert.True (TestCircuit.RoundTrips (sim));
			var speaker = Info (TestCircuit.Elm (sim, 13));
			Assert.Equal (new[] { "Speaker", "R = 75 Ω" }, new[] { speaker[0], speaker[3] });
		}
	}
}
