/*
 * Checks diodes, a zener, an LED, bipolar transistors and FETs by wiring each into a small driven
 * circuit with Loop or Three. Each circuit runs for 0.01 s, and the test reads the part's post
 * voltages, current, info text and scope values. Both helpers assert that the run raised no error.
 * Edits are made on the element itself and followed by a further run of its Circuit.
 */
using Circuit;
using CrossGraphics;
using Xunit;

namespace Circuit.Tests
{
	public class SemiconductorTests
	{
		// A source of v volts (+ at 64,64) through r ohms into the part between 160,64 and 160,128.
		static CirSim Loop (double v, double r, string part)
		{
			// The source is element 0, the resistor 1, the part 2 and the closing wire 3.
			var sim = TestCircuit.Load ("v 64 128 64 64 0 0 40 " + v + " 0 0 0.5\nr 64 64 160 64 0 " + r + "\n" + part + "\nw 160 128 64 128 0");
			TestCircuit.Run (sim, 0.01);
			Assert.False (sim.HasError);
			return sim;
		}

		[Fact]
		public void DiodeZenerAndLedDrops ()
		{
			var d = TestCircuit.Elm (Loop (5, 1000, "d 160 64 160 128 0 0.7"), 2);
			Assert.InRange (d.getVoltageDiff (), 0.6, 0.75);
			// The diode's current must equal the drop left across the 1 kΩ resistor. With about
			// 0.7 V across the diode, (5 − 0.7)/1000 ≈ 4.3 mA.
			Assert.Equal ((5 - d.getVoltageDiff ()) / 1000, d.getCurrent (), 6);
			Assert.InRange (d.getCurrent (), 4.2e-3, 4.4e-3);
			// Turned the other way round, the diode passes no current to nine places.
			Assert.Equal (0, TestCircuit.Elm (Loop (5, 1000, "d 160 128 160 64 0 0.7"), 2).getCurrent (), 9);
			// The zener's first post is on the low side, so its 5.6 V holding voltage reads as
			// −5.6 V.
			Assert.Equal (-5.6, TestCircuit.Elm (Loop (10, 1000, "z 160 128 160 64 0 0.7 5.6"), 2).getVoltageDiff (), 1);
			Assert.Equal (2, TestCircuit.Elm (Loop (5, 220, "164 160 64 160 128 0 2 1 0 0"), 2).getVoltageDiff (), 1);
		}

		// A three-post part between 160,128 and 224,128: its first post fed from `drive` volts
		// through 10 kΩ, 1 kΩ from `top` volts to the post at 224,96, `bottom` volts on 224,160.
		// The sources share their negative post at 64,192, which the first one makes ground.
		static CircuitElm Three (string part, double top, double bottom, double drive)
		{
			// The three sources are elements 0–2 and the resistors are 3 and 4, so the part is
			// element 5.
			var sim = TestCircuit.Load ("v 64 192 64 128 0 0 40 " + drive + " 0 0 0.5\nv 64 192 96 32 0 0 40 " + top +
				" 0 0 0.5\nv 64 192 224 160 0 0 40 " + bottom + " 0 0 0.5\nr 64 128 160 128 0 10000\nr 96 32 224 96 0 1000\n" + part);
			TestCircuit.Run (sim, 0.01);
			Assert.False (sim.HasError);
			return TestCircuit.Elm (sim, 5);
		}

		[Fact]
		public void BipolarSwitches ()
		{
			var on = Three ("t 160 128 224 128 0 1 100", 5, 0, 5);
			// With 5 V drive the transistor conducts and pulls post 1, fed through 1 kΩ from top,
			// below 0.3 V.
			Assert.True (on.volts[1] < 0.3);
			var info = new string[10];
			on.getInfo (info);
			// The third info line must show that post's current, (5 − volts[1])/1000, formatted by
			// getCurrentText.
			Assert.Equal ("Ic = " + CircuitElm.getCurrentText ((5 - on.volts[1]) / 1000), info[2]);
			Assert.Equal (5, Three ("t 160 128 224 128 0 1 100", 5, 0, 0).volts[1], 3);
			// The -1 variant is tested with top and bottom swapped: it conducts at 0 V drive and
			// blocks at 5 V.
			Assert.True (Three ("t 160 128 224 128 0 -1 100", 0, 5, 0).volts[1] > 4.7);
			Assert.Equal (0, Three ("t 160 128 224 128 0 -1 100", 0, 5, 5).volts[1], 3);
		}

		[Fact]
		public void FetsSwitch ()
		{
			// For the FETs, post 2 is read. The j part conducts with no drive and needs −5 V to
			// block.
			Assert.True (Three ("f 160 128 224 128 0 1.5", 5, 0, 5).volts[2] < 0.2);
			Assert.Equal (5, Three ("f 160 128 224 128 0 1.5", 5, 0, 0).volts[2], 3);
			Assert.True (Three ("f 160 128 224 128 1 1.5", 0, 5, 0).volts[2] > 4.8);
			Assert.Equal (0, Three ("f 160 128 224 128 1 1.5", 0, 5, 5).volts[2], 3);
			Assert.True (Three ("j 160 128 224 128 0 -4", 5, 0, 0).volts[2] < 2);
			Assert.Equal (5, Three ("j 160 128 224 128 0 -4", 5, 0, -5).volts[2], 3);
		}

		[Fact]
		public void PartsRoundTripAndFollowEdits ()
		{
			var sim = TestCircuit.Load ("d 64 64 64 128 0 0.65\nz 128 64 128 128 0 0.7 4.7\n164 192 64 192 128 0 1.9 1 0 0.5\n" +
				"t 256 128 320 128 0 -1 50\nf 384 128 448 128 1 2\nj 512 128 576 128 0 -3");
			Assert.True (TestCircuit.RoundTrips (sim));
			// Drawing to a NullGraphics only has to run without throwing.
			sim.Draw (new NullGraphics ());

			var z = TestCircuit.Elm (Loop (10, 1000, "z 160 128 160 64 0 0.7 5.6"), 2);
			z.setEditValue (1, new EditInfo ("", 4.7));
			TestCircuit.Run (z.Circuit, 0.01);
			Assert.Equal (-4.7, z.getVoltageDiff (), 1);

			var t = Three ("t 160 128 224 128 0 1 100", 5, 0, 0.8);
			// The ratio of scope values 2 and 1 must match the 100 in the dump to whole units, and
			// must follow an edit of value 0 to 50.
			Assert.Equal (100, t.getScopeValue (2) / t.getScopeValue (1), 0);
			t.setEditValue (0, new EditInfo ("", 50));
			TestCircuit.Run (t.Circuit, 0.01);
			Assert.Equal (50, t.getScopeValue (2) / t.getScopeValue (1), 0);

			foreach (var f in new[] { Three ("f 160 128 224 128 0 1.5", 5, 0, 2.5), Three ("j 160 128 224 128 0 -4", 5, 0, -2.5) }) {
				Assert.True (f.volts[2] < 4);
				// Setting edit value 0 to half a volt above post 0's voltage must leave post 2 at
				// the full 5 V after the rerun.
				f.setEditValue (0, new EditInfo ("", f.volts[0] + 0.5));
				TestCircuit.Run (f.Circuit, 0.01);
				Assert.Equal (5, f.volts[2], 3);
			}
		}
	}
}
