/*
 * Checks the passive parts against textbook results by loading small element dumps through
 * TestCircuit, stepping them, and reading voltages, currents and power from elements picked by
 * their index in the dump. The first dump line is element 0, so index 2 in Rc and Rl is the
 * capacitor or the inductor. Timed tests pass a step size to Load and then call Run or Update, so
 * each check reads the state left by the steps before it.
 */
using System;
using System.Linq;
using Circuit;
using Xunit;

namespace Circuit.Tests
{
	public class PassiveTests
	{
		// The first source's lower post is ground; its upper post is at the source voltage.
		const string Rc = "v 0 64 0 0 0 0 40 5 0 0 0.5\nr 0 0 64 0 0 1000\nc 64 0 64 64 0 1e-6 0\nw 64 64 0 64 0\n";
		const string Rl = "v 0 64 0 0 0 0 40 5 0 0 0.5\nr 0 0 64 0 0 100\nl 64 0 64 64 0 0.1\nw 64 64 0 64 0\n";
		const string Lc = "c 0 0 0 64 0 1e-6 5\nl 0 0 0 64 0 0.001\n";
		// Pot A runs from the 10 V end down, pot B from the ground end up; both sliders at a quarter.
		const string Pots = "v 0 128 0 0 0 0 40 10 0 0 0.5\n167 64 0 64 128 0 10000 0.25\n167 192 128 192 0 0 10000 0.25\n" +
			"w 0 0 64 0 0\nw 64 128 0 128 0\nw 64 0 192 0 0\nw 64 128 192 128 0\n";
		const string Lamp = "v 0 64 0 0 0 0 40 12 0 0 0.5\n168 0 0 0 64 0 12 5\n";
		const string Transformer = "v 0 64 0 0 0 1 50 10 0 0 0.5\nT 0 0 64 64 0 4 2 0.999\nr 64 0 64 64 0 1000\n";
		const string Line = "v 0 64 0 0 0 0 40 5 0 0 0.5\n166 0 0 128 64 0 1e-5 75\nr 128 0 128 64 0 75\n";

		[Fact]
		public void CapacitorChargesWithItsTimeConstant ()
		{
			var sim = TestCircuit.Load (Rc, 1e-6);
			// 1 kΩ with 1 µF gives a 1 ms time constant, so after 1e-3 s the capacitor should hold
			// 5·(1−e⁻¹) ≈ 3.16 V. The tolerance is 2% of that, about 0.063 V.
			TestCircuit.Run (sim, 1e-3);
			Assert.Equal (5 * (1 - Math.Exp (-1)), TestCircuit.Elm (sim, 2).getVoltageDiff (), 0.02 * 5 * 0.632);
		}

		[Fact]
		public void InductorCurrentRisesWithItsTimeConstant ()
		{
			var sim = TestCircuit.Load (Rl, 1e-6);
			// The final current is 5 V / 100 Ω = 0.05 A, and 0.1 H / 100 Ω is also 1 ms, so about
			// 31.6 mA is expected after one time constant, within 2%.
			TestCircuit.Run (sim, 1e-3);
			Assert.Equal (0.05 * (1 - Math.Exp (-1)), TestCircuit.Elm (sim, 2).getCurrent (), 0.02 * 0.05 * 0.632);
		}

		[Fact]
		public void ChargedLcRingsAtItsResonance ()
		{
			var sim = TestCircuit.Load (Lc, 1e-6);
			var cap = TestCircuit.Elm (sim, 0);
			double last = cap.getVoltageDiff (), first = 0, latest = 0;
			int crossings = 0;
			// Each falling zero crossing is placed by linear interpolation within its step. With
			// last = 0.3 and v = −0.1, v/(v−last) = 0.25, so the crossing is set a quarter step
			// before SimTime.
			while (sim.SimTime < 2e-3) {
				sim.Update (true);
				double v = cap.getVoltageDiff ();
				if (last > 0 && v <= 0) {
					latest = sim.SimTime - sim.SimTimeStep * v / (v - last);
					if (crossings++ == 0)
						first = latest;
				}
				last = v;
			}
			// There is one falling crossing per period, so crossings−1 periods lie between the
			// first and latest crossing. 1 mH with 1 µF resonates near 5.03 kHz, which is about
			// ten periods in 2 ms.
			double f = 1 / (2 * Math.PI * Math.Sqrt (1e-3 * 1e-6));
			Assert.Equal (f, (crossings - 1) / (latest - first), 0.02 * f);
		}

		[Fact]
		public void PotWiperFollowsSliderFromFirstPost ()
		{
			var sim = TestCircuit.Load (Pots);
			// A quarter down from 10 V is 7.5 V and a quarter up from ground is 2.5 V. No step is
			// passed, so only the solve done inside Load is checked.
			Assert.Equal (7.5, TestCircuit.Elm (sim, 1).volts[2], 1e-6);
			Assert.Equal (2.5, TestCircuit.Elm (sim, 2).volts[2], 1e-6);
		}

		[Fact]
		public void LampDrawsMoreColdAndSettlesAtRatedPower ()
		{
			var sim = TestCircuit.Load (Lamp, 1e-4);
			var lamp = TestCircuit.Elm (sim, 1);
			double cold = lamp.getCurrent ();
			TestCircuit.Run (sim, 0.3);
			Assert.True (cold > 5 * lamp.getCurrent ());
			Assert.Equal (5, lamp.getPower (), 0.05 * 5);
		}

		[Fact]
		public void TransformerStepsUpByItsRatio ()
		{
			var sim = TestCircuit.Load (Transformer, 1e-5);
			// The first 0.04 s run unchecked. The peak is then taken over 2000 steps of 1e-5 s,
			// 0.02 s in all, and must be twice the 10 V source within 3%.
			TestCircuit.Run (sim, 0.04);
			double peak = 0;
			for (int i = 0; i != 2000; i++) {
				sim.Update (true);
				peak = Math.Max (peak, Math.Abs (TestCircuit.Elm (sim, 2).getVoltageDiff ()));
			}
			Assert.Equal (20, peak, 0.03 * 20);
		}

		[Fact]
		public void StepReachesFarEndAfterTheDelay ()
		{
			var sim = TestCircuit.Load (Line, 1e-6);
			var load = TestCircuit.Elm (sim, 2);
			TestCircuit.Run (sim, 8e-6);
			Assert.Equal (0, load.getVoltageDiff (), 1e-3);
			TestCircuit.Run (sim, 2e-6);
			Assert.Equal (5, load.getVoltageDiff (), 1e-3);
		}

		[Theory]
		[InlineData (Rc, 1e-6, 2, 0, 2e-6, 1e-3)]
		[InlineData (Rl, 1e-6, 2, 0, 0.2, 1e-3)]
		[InlineData (Pots, 1e-6, 1, 1, 0.5, 1e-6)]
		[InlineData (Lamp, 1e-4, 1, 1, 10, 0.01)]
		[InlineData (Transformer, 1e-5, 1, 1, 3, 0.005)]
		[InlineData (Line, 1e-6, 1, 1, 50, 5e-6)]
		public void PartRoundTripsAndItsEditChangesTheRun (string circuit, double step, int elm, int edit, double value, double seconds)
		{
			// Both copies load the same dump, so any difference after the runs comes from the
			// single edit. That edit is picked at position edit + 1 of GetEditValues and applied
			// through the simulator's SetEditValue.
			var plain = TestCircuit.Load (circuit, step);
			var edited = TestCircuit.Load (circuit, step);
			Assert.True (TestCircuit.RoundTrips (plain));
			var ei = TestCircuit.Elm (edited, elm).GetEditValues ().ElementAt (edit + 1);
			ei.Value = value;
			edited.SetEditValue (ei);
			TestCircuit.Run (plain, seconds);
			TestCircuit.Run (edited, seconds);
			Assert.NotEqual (State (plain), State (edited));
		}

		[Fact]
		public void ResetDischargesCapacitorAndInductor ()
		{
			var sim = TestCircuit.Load (Lc, 1e-6);
			TestCircuit.Run (sim, 5e-5);
			// Pausing and then resuming is expected to clear the stored charge and current. After
			// a further 5e-5 s, the capacitor voltage and the inductor current must both be
			// exactly zero.
			sim.IsPaused = true;
			sim.IsPaused = false;
			TestCircuit.Run (sim, 5e-5);
			Assert.Equal (0, TestCircuit.Elm (sim, 0).getVoltageDiff ());
			Assert.Equal (0, TestCircuit.Elm (sim, 1).getCurrent ());
		}

		/// <summary>
		/// Joins every element's post voltages and current into one string, so two whole circuits
		/// can be compared in one assertion.
		/// </summary>
		static string State (CirSim sim)
		{
			return string.Join (" ", sim.GetAllElements ().Select (e => string.Join (",", e.volts) + ":" + e.getCurrent ()));
		}
	}
}
