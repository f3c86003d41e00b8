/*
 * Covers running beyond single steps: CircuitUpdater stepping a circuit until it is stopped,
 * Program.Main writing WAV files, and the bundled example circuits. Examples are found by walking
 * up from the test's base directory to src/Metro/Examples. Each is read with ReadDump and run for
 * 0.5 s before any check.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Circuit;
using Circuit.Example;
using Xunit;

namespace Circuit.Tests
{
	public class StartTests
	{
		[Fact]
		public void UpdaterRunsTheCircuitUntilStopped ()
		{
			// Two one-input AND gates driving each other, posts joined end to end.
			var sim = TestCircuit.Load ("150 64 64 160 64 0 1\n150 160 64 64 64 0 1");
			var start = sim.SimTime;
			var updater = new CircuitUpdater (sim);
			updater.Run ();
			// The updater steps while the test sleeps. After Stop, a further 20 ms must not move
			// SimTime.
			Thread.Sleep (100);
			updater.Stop ();
			var stopped = sim.SimTime;
			Thread.Sleep (20);
			Assert.True (stopped > start);
			Assert.Equal (stopped, sim.SimTime);
			Assert.False (sim.HasError);
		}

		static string ExamplesDir ()
		{
			var dir = AppContext.BaseDirectory;
			// Each pass goes up one directory until the examples folder is found.
			while (!Directory.Exists (Path.Combine (dir, "src", "Metro", "Examples")))
				dir = Path.GetDirectoryName (dir.TrimEnd (Path.DirectorySeparatorChar));
			return Path.Combine (dir, "src", "Metro", "Examples");
		}

		static CirSim LoadExample (string file)
		{
			var sim = new CirSim (new NoCircuitRepo ());
			sim.ReadDump (File.ReadAllText (Path.Combine (ExamplesDir (), file)), false);
			TestCircuit.Run (sim, 0.5);
			return sim;
		}

		static CircuitElm Named (CirSim sim, string name)
		{
			// Single needs exactly one element with that name.
			return sim.GetAllElements ().Single (e => e.Name == name);
		}

		[Fact]
		public void StartWritesAWavFilePerSoundingPartAndRefusesANegativeRunTime ()
		{
			var dir = Directory.CreateTempSubdirectory ().FullName;
			var one = Path.Combine (ExamplesDir (), "Speaker_Tone.txt");
			// The speaker tone beside a buzzer on its own 5 V source
			var two = Path.Combine (dir, "two.txt");
			File.WriteAllText (two, File.ReadAllText (one) + "v 320 256 320 64 0 0 40 5 0 0 0.5\n280 320 64 448 64 0 1000\n" +
				"w 448 64 448 256 0\nw 448 256 320 256 0\ng 320 256 320 288 0\n");
			Assert.Equal (0, Program.Main (new[] { one, "0.1", "--wav-out", Path.Combine (dir, "one.wav") }));
			// Main returns 0 on success. The second run writes one file per sounding part, naming
			// the second out-2.wav beside out.wav.
			Assert.Equal (0, Program.Main (new[] { two, "0.5", "--wav-out", Path.Combine (dir, "out.wav") }));
			Assert.Equal (new[] { "one.wav", "out-2.wav", "out.wav", "two.txt" }, Directory.GetFiles (dir).Select (Path.GetFileName).OrderBy (x => x));
			// 16-bit samples at the 4096 Hz step rate, for the half second that ran
			foreach (var file in new[] { "out.wav", "out-2.wav" })
				Assert.InRange (new FileInfo (Path.Combine (dir, file)).Length, 44 + 2 * 4096 * 0.3, 44 + 2 * 4096 * 0.8);
			// A negative run time makes Main return 2.
			Assert.Equal (2, Program.Main (new[] { two, "-2" }));
		}

		[Fact]
		public void EveryIndexedExampleLoadsAndRuns ()
		{
			var files = File.ReadAllLines (Path.Combine (ExamplesDir (), "Index.txt"))
				.Select (l => l.Trim ()).TakeWhile (l => l != "").ToList ();
			Assert.NotEmpty (files);
			foreach (var file in files) {
				var sim = LoadExample (file);
				Assert.True (sim.NumElements > 0, file);
				Assert.False (sim.HasError, file);
				// Run stops early on an error, so passing 0.4 s also shows that the run went
				// through.
				Assert.True (sim.SimTime > 0.4, file);
			}
		}

		[Fact]
		public void ExamplesShowTheValuesTheirCircuitsImply ()
		{
			var divider = LoadExample ("Voltage_Divider.txt");
			// The divider must put 5 V across R2, the half adder must show a high Sum and a low
			// Carry, and the LED must draw over 5 mA.
			Assert.Equal (5, Named (divider, "R2").getVoltageDiff (), 6);

			var adder = LoadExample ("Half_Adder.txt");
			Assert.Equal (5, Named (adder, "Sum").getVoltageDiff (), 6);
			Assert.Equal (0, Named (adder, "Carry").getVoltageDiff (), 6);

			var led = LoadExample ("Transistor_LED.txt");
			Assert.True (Math.Abs (Named (led, "LED").getCurrent ()) > 0.005);
		}
	}
}
