/*
 * Runs small circuits that hold an audio or sensor part and checks what comes out. PlayToWav gives
 * the circuit a player that writes a WAV file, steps the circuit, calls FinalStop and then reads
 * the samples back from the file; ToneHz turns any sample series into a frequency. The microphone
 * test writes its own WAV first and passes it in through NewAudioRecorder. The accelerometer and
 * motor tests read the element's voltages, current and scope value directly.
 */
using System;
using System.IO;
using System.Linq;
using Circuit;
using Circuit.Stubs;
using Xunit;

namespace Circuit.Tests
{
	/// <summary>
	/// The devices are supplied as the page does, through CirSim's NewAudioPlayer, NewAudioRecorder
	/// and GetCurrentAccel, with the stand-ins from stubs/.
	/// </summary>
	public class DeviceTests
	{
		/// <summary>
		/// One simulation step per audio sample: the WAV rate checked below is 16384, and 0.05 s of
		/// steps gives about 819 samples.
		/// </summary>
		const double AudioStep = 1.0 / 16384;

		static string TempWav ()
		{
			// A new GUID name on each call keeps separate runs from sharing a file.
			return Path.Combine (Path.GetTempPath (), Guid.NewGuid () + ".wav");
		}

		/// <summary>
		/// Runs the circuit with a WAV-writing player, stops it as the page does and reads the WAV.
		/// </summary>
		static double[] PlayToWav (string lines, double seconds, out int rate)
		{
			var wav = TempWav ();
			var sim = TestCircuit.Load (lines, AudioStep);
			sim.NewAudioPlayer = f => new WavAudioPlayer (f, wav);
			TestCircuit.Run (sim, seconds);
			// FinalStop comes before the read because the player writes the file that is read
			// next.
			sim.FinalStop ();
			var b = File.ReadAllBytes (wav);
			File.Delete (wav);
			// In the standard 44-byte WAV header, offset 24 holds the sample rate and the data
			// starts at 44, so every two bytes after that are one signed 16-bit sample.
			rate = BitConverter.ToInt32 (b, 24);
			var s = new double[(b.Length - 44) / 2];
			for (int i = 0; i != s.Length; i++)
				s[i] = BitConverter.ToInt16 (b, 44 + 2 * i);
			return s;
		}

		/// <summary>
		/// Half the number of sign changes per second.
		/// </summary>
		static double ToneHz (double[] s, int rate)
		{
			// Zero samples are skipped, so a run of zeros between opposite signs counts as one
			// crossing, and last stays 0 until the first nonzero sample. There are two crossings
			// per cycle: 440 Hz for 0.25 s at 16384 Hz gives 4096 samples and 220 crossings, and
			// 220 × 16384 / 8192 = 440.
			int crossings = 0, last = 0;
			foreach (var v in s) {
				int sign = Math.Sign (v);
				if (sign != 0 && last != 0 && sign != last)
					crossings++;
				if (sign != 0)
					last = sign;
			}
			return crossings * (double)rate / (2.0 * s.Length);
		}

		[Fact]
		public void SpeakerOn440HzSourceWritesA440HzTone ()
		{
			int rate;
			var s = PlayToWav ("v 64 128 64 64 0 1 440 1 0 0 0.5\nE 64 64 64 128 0 75 2.192", 0.25, out rate);
			Assert.Equal (16384, rate);
			Assert.InRange (ToneHz (s, rate), 440 * 0.95, 440 * 1.05);
		}

		[Fact]
		public void BuzzerOn5VWritesA4kHzToneAndOn1VSilence ()
		{
			int rate;
			var s = PlayToWav ("v 64 128 64 64 0 0 40 5 0 0 0.5\n280 64 64 64 128 0 1000", 0.05, out rate);
			Assert.InRange (ToneHz (s, rate), 4000 * 0.95, 4000 * 1.05);
			s = PlayToWav ("v 64 128 64 64 0 0 40 1 0 0 0.5\n280 64 64 64 128 0 1000", 0.05, out rate);
			// At 1/16384 s per sample, 0.05 s gives about 819 samples, so the length check rules
			// out an empty file and the all-zero check means silence.
			Assert.True (s.Length > 800);
			Assert.All (s, v => Assert.Equal (0, v));
		}

		[Fact]
		public void MicrophoneFedA1kHzWavGivesA1kHzVoltage ()
		{
			// A 0.1 s, 1 kHz tone at half scale, recorded at a rate other than the sim's.
			var wav = TempWav ();
			// 4410 samples at 44100 Hz last 0.1 s, while the 1300 steps of 1/16384 s below cover
			// about 0.079 s, so the circuit never runs past the end of the recording.
			var player = new WavAudioPlayer (44100, wav);
			for (int n = 0; n != 4410; n++)
				player.EmitSample (null, 0.5 * Math.Sin (2 * Math.PI * 1000 * n / 44100));
			player.Stop ();

			var sim = TestCircuit.Load ("173 64 64 64 128 0 2\nr 64 64 64 128 0 1000", AudioStep);
			sim.NewAudioRecorder = f => new WavAudioRecorder (f, wav);
			var mic = TestCircuit.Elm (sim, 0);
			var v = new double[1300];
			for (int i = 0; i != v.Length; i++) {
				sim.Update (true);
				v[i] = mic.getVoltageDiff ();
			}
			sim.FinalStop ();
			File.Delete (wav);
			// The voltage is sampled once per step, so it is measured at the simulation's 16384
			// Hz, not at the file's 44100 Hz.
			Assert.InRange (ToneHz (v, 16384), 1000 * 0.95, 1000 * 1.05);
			// Peak voltage 2 times the half-scale samples.
			Assert.InRange (v.Max (), 0.98, 1.0);
		}

		[Fact]
		public void AccelerometerOutputsVoltagesInProportionToXYZ ()
		{
			var sim = TestCircuit.Load ("174 64 64 64 128 0 2");
			sim.GetCurrentAccel = new Accelerometer { X = 1, Y = 0, Z = -1 }.GetCurrentAccel;
			sim.Update (true);
			var volts = TestCircuit.Elm (sim, 0).volts;
			// X = 1 and Z = -1 come out as 2 V and -2 V, so each post carries twice its component.
			Assert.Equal (2, volts[0], 9);
			Assert.Equal (0, volts[1], 9);
			Assert.Equal (-2, volts[2], 9);
		}

		[Fact]
		public void DCMotorSpinsUpToFreeRunningSpeedAndToHalfAtHalfVoltage ()
		{
			foreach (var (volts, rpm) in new[] { (6, 200.0), (3, 100.0) }) {
				var sim = TestCircuit.Load ("v 64 128 64 64 0 0 40 " + volts + " 0 0 0.5\n" +
					"281 64 64 64 128 0 6 200 0.07 1.6 45 0.001 0.0001");
				var motor = TestCircuit.Elm (sim, 1);
				// The early current is read after 0.005 s, while the motor is still slow. After a
				// further 0.2 s, scope value 7 must match the expected rpm and the current must
				// have fallen below a fifth of the early reading. Half the voltage, 3 V, is
				// expected to give half the speed, 100.
				TestCircuit.Run (sim, 0.005);
				var early = motor.getCurrent ();
				TestCircuit.Run (sim, 0.2);
				Assert.InRange (motor.getScopeValue (7), rpm * 0.95, rpm * 1.05);
				Assert.True (motor.getCurrent () < early / 5);
			}
		}
	}
}
