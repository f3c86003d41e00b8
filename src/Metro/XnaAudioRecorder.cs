using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Audio;

namespace Circuit.Metro
{
	/// <summary>
	/// Records from the phone's microphone and hands the sound out at the simulation's rate,
	/// resampled by linear interpolation from the microphone's own rate.
	/// </summary>
	public class XnaAudioRecorder : IAudioRecorder
	{
		/// <summary>
		/// At most this much sound waits to be read; older samples are dropped, so a simulation
		/// running slower than real time still hears the present.
		/// </summary>
		const int MaxQueuedSeconds = 1;

		readonly int _simFrequency;
		readonly Dispatcher _dispatcher;
		readonly Queue<double> _samples = new Queue<double> ();
		Microphone _mic;
		byte[] _buffer;
		bool _stopped;

		/// <summary>
		/// Microphone samples per simulation sample.
		/// </summary>
		double _step;

		/// <summary>
		/// Where the next simulation sample lies after the previous microphone sample, in
		/// microphone samples.
		/// </summary>
		double _pos;
		double _prev;

		public XnaAudioRecorder (int sampleRate, Dispatcher dispatcher)
		{
			_simFrequency = sampleRate;
			_dispatcher = dispatcher;
			// The microphone is driven from the UI thread, where the page pumps the XNA
			// dispatcher; the simulation thread may be the one asking for a recorder.
			_dispatcher.BeginInvoke (() => {
				if (_stopped) {
					return;
				}
				_mic = Microphone.Default;
				_step = (double)_mic.SampleRate / _simFrequency;
				_mic.BufferDuration = TimeSpan.FromMilliseconds (100);
				_buffer = new byte[_mic.GetSampleSizeInBytes (_mic.BufferDuration)];
				_mic.BufferReady += HandleBufferReady;
				_mic.Start ();
			});
		}

		public int SimFrequency {
			get { return _simFrequency; }
		}

		/// <summary>
		/// The microphone gives 16-bit signed little-endian mono samples.
		/// </summary>
		void HandleBufferReady (object sender, EventArgs e)
		{
			var n = _mic.GetData (_buffer);
			lock (_samples) {
				for (var i = 0; i + 1 < n; i += 2) {
					var s = BitConverter.ToInt16 (_buffer, i) / 32768.0;
					while (_pos < 1) {
						_samples.Enqueue (_prev + (s - _prev) * _pos);
						_pos += _step;
					}
					_pos -= 1;
					_prev = s;
				}
				while (_samples.Count > MaxQueuedSeconds * _simFrequency) {
					_samples.Dequeue ();
				}
			}
		}

		public double ReadSample ()
		{
			lock (_samples) {
				return _samples.Count > 0 ? _samples.Dequeue () : 0;
			}
		}

		public void Stop ()
		{
			_stopped = true;
			_dispatcher.BeginInvoke (() => {
				if (_mic != null) {
					_mic.BufferReady -= HandleBufferReady;
					_mic.Stop ();
					_mic = null;
				}
			});
		}
	}
}
