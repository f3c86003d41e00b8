using System;
using System.Globalization;
using System.Linq;
using Circuit;
using Xunit;

namespace Circuit.Tests
{
	public class LogicTests
	{
		const double Dt = CirSim.DefaultSimTimeStep;

		/// <summary>
		/// A rail on post (x, y) at v volts; square true makes it a 0..5 V square at v Hz.
		/// </summary>
		static string Rail (int x, int y, double v, bool square = false)
		{
			return string.Format (CultureInfo.InvariantCulture, "R {0} {1} {2} {1} 0 {3}\n", x, y, x - 32,
				square ? "2 " + v + " 2.5 2.5 0 0.5" : "0 40 " + v + " 0 0 0.5");
		}

		static bool High (CirSim sim, int elm, int post)
		{
			return TestCircuit.Elm (sim, elm).volts[post] > 2.5;
		}

		/// <summary>
		/// One step; the loops that wait on a level fail here rather than run on.
		/// </summary>
		static void Step (CirSim sim)
		{
			TestCircuit.Run (sim, Dt);
			Assert.True (sim.SimTime < 2 && !sim.HasError);
		}

		/// <summary>
		/// Steps until the post has risen n times (as sampled after each step), then steps twice.
		/// Load has solved one step, so at that time the post may just have risen from 0 V.
		/// </summary>
		static void RunRises (CirSim sim, int elm, int post, int n)
		{
			bool last = sim.SimTime > Dt && High (sim, elm, post);
			while (n > 0) {
				Step (sim);
				n -= High (sim, elm, post) && !last ? 1 : 0;
				last = High (sim, elm, post);
			}
			Step (sim);
			Step (sim);
		}

		static string Bits (CirSim sim, int elm, params int[] posts)
		{
			return string.Concat (posts.Select (p => High (sim, elm, p) ? "1" : "0"));
		}

		[Theory]
		[InlineData ("150", 2, "0001"), InlineData ("150", 3, "00000001")]
		[InlineData ("151", 2, "1110"), InlineData ("151", 3, "11111110")]
		[InlineData ("152", 2, "0111"), InlineData ("152", 3, "01111111")]
		[InlineData ("153", 2, "1000"), InlineData ("153", 3, "10000000")]
		[InlineData ("154", 2, "0110"), InlineData ("154", 3, "01101001")]
		[InlineData ("I", 1, "10")]
		public void GatesGiveTheirTruthTables (string type, int inputs, string table)
		{
			// The input posts of a gate from (64, 64) to (160, 64), input 0 first.
			var ys = inputs == 1 ? new[] { 64 } : inputs == 2 ? new[] { 96, 32 } : new[] { 96, 64, 32 };
			for (int k = 0; k != table.Length; k++) {
				// The inverter's one field is its slew rate, the gates' their input count.
				var lines = type + " 64 64 160 64 0 " + (inputs == 1 ? "2" : inputs.ToString ()) + "\n";
				for (int i = 0; i != inputs; i++)
					lines += Rail (64, ys[i], (k >> i & 1) * 5);
				var sim = TestCircuit.Load (lines);
				TestCircuit.Run (sim, 3 * Dt);
				var gate = TestCircuit.Elm (sim, 0);
				Assert.Equal ((table[k] - '0') * 5.0, gate.volts[inputs], 6);
			}
		}

		[Fact]
		public void JkTogglesOnFallingEdgesAndDTakesDOnRisingEdges ()
		{
			var sim = TestCircuit.Load ("156 128 64 128 128 0\n" + Rail (128, 64, 5) + Rail (128, 96, 64, true) + Rail (128, 128, 5) +
				"155 128 224 128 288 0\n" + Rail (128, 224, 20, true) + Rail (128, 288, 64, true));
			int n = 300;
			// Per step: the JK's clock and Q, then D, the D flip-flop's clock and its Q.
			var s = new bool[n][];
			for (int i = 0; i != n; i++) {
				Step (sim);
				s[i] = new[] { High (sim, 2, 0), High (sim, 0, 3), High (sim, 5, 0), High (sim, 6, 0), High (sim, 4, 1) };
			}
			int falls = 0, rises = 0;
			for (int i = 1; i != n - 1; i++) {
				bool fell = s[i - 1][0] && !s[i][0], rose = !s[i - 1][3] && s[i][3];
				falls += fell ? 1 : 0;
				rises += rose ? 1 : 0;
				// Each part reads the clock one step after it was solved.
				Assert.Equal (fell ? !s[i][1] : s[i][1], s[i + 1][1]);
				Assert.Equal (rose ? s[i][2] : s[i][4], s[i + 1][4]);
			}
			Assert.True (falls >= 4 && rises >= 4);
		}

		[Fact]
		public void CounterShows0101AfterFiveEdgesAnd0000AfterReset ()
		{
			// Reset is a 3 Hz square: count five clock edges while it is low, then wait for it.
			var sim = TestCircuit.Load ("160 128 64 128 128 0 4\n" + Rail (128, 64, 64, true) + Rail (128, 160, 3, true));
			while (High (sim, 2, 0))
				Step (sim);
			RunRises (sim, 1, 0, 5);
			Assert.False (High (sim, 2, 0));
			Assert.Equal ("0101", Bits (sim, 0, 5, 4, 3, 2));
			while (!High (sim, 2, 0))
				Step (sim);
			Step (sim);
			Assert.Equal ("0000", Bits (sim, 0, 5, 4, 3, 2));
		}

		/// <summary>
		/// A 555 with its pins at x = 256, y = 128: dis (256, 160), th (256, 192), tr (256, 224),
		/// Vcc (288, 96), reset (352, 96), ground (288, 288), out (384, 192), plus the given parts.
		/// </summary>
		static CirSim Timer (string parts)
		{
			return TestCircuit.Load ("161 256 128 256 192 2\n" + Rail (288, 96, 5) + Rail (352, 96, 5) + Rail (288, 288, 0) + parts);
		}

		[Fact]
		public void TimerAstableRunsAt144OverR1Plus2R2TimesC ()
		{
			var sim = Timer ("r 288 96 256 160 0 1000\nr 256 160 256 192 0 10000\nw 256 192 256 224 0\nc 256 224 288 288 0 1e-5 0\n");
			var rises = new System.Collections.Generic.List<double> ();
			bool last = false;
			while (sim.SimTime < 0.9) {
				Step (sim);
				if (High (sim, 0, 4) && !last)
					rises.Add (sim.SimTime);
				last = High (sim, 0, 4);
			}
			// The first cycle starts from an empty capacitor, so it is left out.
			double f = (rises.Count - 2) / (rises.Last () - rises[1]);
			Assert.InRange (f, 1.44 / 21000e-5 * 0.95, 1.44 / 21000e-5 * 1.05);
		}

		[Fact]
		public void TimerMonostableGivesAPulseOf11RC ()
		{
			// Triggered at power-on: the trigger starts at 0 V and rises through 10 kΩ onto 1 µF.
			var sim = Timer ("r 288 96 256 160 0 10000\nw 256 160 256 192 0\nc 256 192 288 288 0 1e-5 0\n" +
				"r 256 224 224 224 0 10000\n" + Rail (224, 224, 5) + "c 256 224 288 288 0 1e-6 0\n");
			double high = 0;
			while (sim.SimTime < 0.2) {
				Step (sim);
				high += High (sim, 0, 4) ? Dt : 0;
			}
			Assert.InRange (high, 1.1 * 0.1 * 0.97, 1.1 * 0.1 * 1.03);
			Assert.False (High (sim, 0, 4));
		}

		[Fact]
		public void AdcAndDacConvertAgainstTheirReference ()
		{
			var sim = TestCircuit.Load ("163 128 64 128 128 0\n" + Rail (128, 64, 2.5) + Rail (128, 160, 5) +
				"162 128 256 128 320 0\n" + Rail (128, 256, 5) + Rail (128, 288, 0) + Rail (128, 320, 5) + Rail (128, 352, 0) + Rail (224, 352, 5));
			TestCircuit.Run (sim, 3 * Dt);
			Assert.Equal ("1000", Bits (sim, 0, 0, 1, 2, 3));
			Assert.Equal (3.125, TestCircuit.Elm (sim, 3).volts[4], 6);
		}

		[Fact]
		public void BcdDecoderLightsABCDGFor3 ()
		{
			var sim = TestCircuit.Load ("202 128 64 128 128 0\n157 224 64 224 128 0\n" + Rail (128, 64, 0) + Rail (128, 96, 0) + Rail (128, 128, 5) + Rail (128, 160, 5));
			TestCircuit.Run (sim, 3 * Dt);
			var display = (Circuit.Elements.SevenSegElm)TestCircuit.Elm (sim, 1);
			Assert.Equal ("abcdg", string.Concat (display.pins.Where (p => p.value).Select (p => p.text)));
		}

		[Fact]
		public void Chips7400And74163And74595WorkThroughTheirPins ()
		{
			// 7400: VCC at (256, 64), GND at (128, 256); inputs 1A 1B high, 2A high, 4B high.
			var sim = TestCircuit.Load ("274 128 64 128 128 0 7400\n" + Rail (256, 64, 5) + Rail (128, 256, 0) +
				Rail (128, 64, 5) + Rail (128, 96, 5) + Rail (128, 160, 5) + Rail (256, 96, 5));
			TestCircuit.Run (sim, 3 * Dt);
			// 1Y, 2Y, 3Y, 4Y
			Assert.Equal ("0111", Bits (sim, 0, 2, 5, 7, 10));

			// 74163: CLR, CLK, ENP, GND on the west; VCC, ENT, LOAD on the east.
			sim = TestCircuit.Load ("274 128 64 128 128 0 74163\n" + Rail (128, 64, 5) + Rail (128, 96, 64, true) + Rail (128, 256, 5) +
				Rail (128, 288, 0) + Rail (256, 64, 5) + Rail (256, 256, 5) + Rail (256, 288, 5));
			RunRises (sim, 2, 0, 5);
			// QD QC QB QA
			Assert.Equal ("0101", Bits (sim, 0, 10, 11, 12, 13));
			// A reset (pause and resume) with the clock low starts the count again from 0.
			while (High (sim, 2, 0))
				Step (sim);
			sim.IsPaused = true;
			sim.IsPaused = false;
			RunRises (sim, 2, 0, 2);
			Assert.Equal ("0010", Bits (sim, 0, 10, 11, 12, 13));

			// 74595: Q0 (256, 96), DS (256, 128), OE (256, 160), STCP and SHCP on one clock, MR
			// (256, 256); OE and MR come through switches from 5 V rails, and read low when open.
			sim = TestCircuit.Load ("274 128 64 128 128 0 74595\n" + Rail (256, 64, 5) + Rail (128, 288, 0) + Rail (256, 128, 5) +
				Rail (256, 192, 64, true) + Rail (256, 224, 64, true) + "s 256 160 320 160 0 1\n" + Rail (352, 160, 5) +
				"w 320 160 352 160 0\ns 256 256 320 256 0 0\n" + Rail (352, 256, 5) + "w 320 256 352 256 0\n");
			RunRises (sim, 4, 0, 1);
			Assert.Equal ("1", Bits (sim, 0, 14));
			// OE high while MR is low leaves the outputs floating; OE low and MR high again drive them.
			var oe = (Circuit.Elements.SwitchElm)TestCircuit.Elm (sim, 6);
			var mr = (Circuit.Elements.SwitchElm)TestCircuit.Elm (sim, 9);
			oe.toggle (null);
			mr.toggle (null);
			sim.SetNeedsAnalysis ();
			RunRises (sim, 4, 0, 1);
			Assert.Equal ("0", Bits (sim, 0, 14));
			oe.toggle (null);
			mr.toggle (null);
			sim.SetNeedsAnalysis ();
			RunRises (sim, 4, 0, 1);
			Assert.Equal ("1", Bits (sim, 0, 14));
		}

		[Fact]
		public void PartsSurviveDumpAndRead ()
		{
			var sim = TestCircuit.Load ("I 64 64 160 64 0 2\n152 64 160 160 160 0 3\n155 256 64 256 128 0 4 1 0\n" +
				"160 384 64 384 128 0 6 1 0 1 0 0 0\n161 512 64 512 128 2\n161 704 64 704 128 0\n" +
				"163 64 320 64 384 0 4 0 0 0 0\n162 256 320 256 384 0 4 0\n157 448 320 448 384 0\n");
			Assert.Equal (9, sim.NumElements);
			Assert.True (TestCircuit.RoundTrips (sim));
			var counter = TestCircuit.Elm (sim, 3);
			counter.setEditValue (0, new EditInfo ("# of Bits", 3));
			Assert.Equal (5, counter.getPostCount ());
			Assert.True (TestCircuit.RoundTrips (sim));
		}
	}
}
