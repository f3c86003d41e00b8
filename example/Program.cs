/*
 * Runs the simulator from the command line and prints the results. It loads a circuit file into a
 * stub repository and builds the simulator from that repository's current revision. Optional
 * arguments can send sound to WAV files, read input from a WAV file and fix an accelerometer
 * reading. It then runs the updater for a wall-clock interval and prints the simulated time and
 * each element's info lines. It exits with 2 on a usage error, 1 for a missing file and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Circuit;
using Circuit.Stubs;

namespace Circuit.Example
{
	/// <summary>
	/// Does the circuit page's part from the command line: loads a circuit file, runs it with the
	/// updater for some wall-clock seconds and prints what the inspector would show.
	/// </summary>
	public static class Program
	{
		const string Usage = "usage: example <circuit file> [seconds] [--wav-out file.wav] [--wav-in file.wav] [--accel x y z]";

		public static int Main (string[] args)
		{
			if (args.Length == 0) {
				Console.Error.WriteLine (Usage);
				return 2;
			}
			var path = args [0];
			if (!File.Exists (path)) {
				Console.Error.WriteLine ("No such circuit file: " + path);
				return 1;
			}

			var inv = CultureInfo.InvariantCulture;
			var seconds = 3.0;
			string wavOut = null, wavIn = null;
			Accelerometer accel = null;
			// An option given without its value makes args[++i] run past the end and throw, which
			// the catch turns into the usage message, as it does for an unparsable number.
			try {
				for (var i = 1; i < args.Length; i++) {
					switch (args [i]) {
					case "--wav-out":
						wavOut = args [++i];
						break;
					case "--wav-in":
						wavIn = args [++i];
						break;
					case "--accel":
						accel = new Accelerometer {
							X = double.Parse (args [++i], inv),
							Y = double.Parse (args [++i], inv),
							Z = double.Parse (args [++i], inv)
						};
						break;
					default:
						// Any non-option argument is taken as the seconds, so the last one given
						// wins.
						seconds = double.Parse (args [i], inv);
						if (seconds < 0)
							throw new FormatException ();
						break;
					}
				}
			} catch (Exception) {
				Console.Error.WriteLine (Usage);
				return 2;
			}

			var repo = new NoCircuitRepo ();
			// The file is saved as a revision first because ReadDump below reads it back through
			// CurrentRevisionDump.
			repo.Save ("Open", "", File.ReadAllText (path));

			var circuit = new CirSim (repo);
			circuit.ReadDump (repo.CurrentRevisionDump, false);
			circuit.Error += (s, e) => Console.WriteLine ("Simulation error: " + e.Message);
			if (wavOut != null) {
				// One file per sounding part: out.wav, out-2.wav, ... A part that changes its rate
				// stops its player first, so its new player takes the same file again.
				var players = new List<WavAudioPlayer> ();
				circuit.NewAudioPlayer = f => {
					// A stopped player's slot is reused first; otherwise a null placeholder
					// reserves a new slot, which the return statement fills.
					var n = players.FindIndex (p => p.IsStopped);
					if (n < 0) {
						n = players.Count;
						players.Add (null);
					}
					var file = n == 0 ? wavOut : Path.Combine (Path.GetDirectoryName (wavOut),
						Path.GetFileNameWithoutExtension (wavOut) + "-" + (n + 1) + Path.GetExtension (wavOut));
					return players [n] = new WavAudioPlayer (f, file);
				};
			}
			if (wavIn != null)
				circuit.NewAudioRecorder = f => new WavAudioRecorder (f, wavIn);
			if (accel != null)
				circuit.GetCurrentAccel = accel.GetCurrentAccel;

			var updater = new CircuitUpdater (circuit);
			updater.Run ();
			// The updater runs on its own while this thread only waits, so SimTime shows how far
			// it got.
			Thread.Sleep (TimeSpan.FromSeconds (seconds));
			updater.Stop ();

			Console.WriteLine ("Simulated time: " + CircuitElm.getUnitText (circuit.SimTime, "s"));
			var info = new string [100];
			for (var i = 0; i < circuit.NumElements; i++) {
				var elm = circuit.GetElementAtIndex (i);
				// The buffer is shared by all elements, and printing stops at the first null.
				// Clearing it keeps a longer earlier element's lines from showing under this one.
				Array.Clear (info, 0, info.Length);
				elm.getInfo (info);
				Console.WriteLine ((i + 1) + ". " + elm.Title);
				for (var j = elm.Title == info [0] ? 1 : 0; j < info.Length && info [j] != null; j++)
					Console.WriteLine ("   " + info [j]);
			}
			circuit.FinalStop ();
			return 0;
		}
	}
}
