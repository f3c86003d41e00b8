/*
 * Turns simulator voltages into a live audio stream for a Silverlight MediaElement. EmitSample
 * fills fixed-length Buffer objects with 16-bit samples and passes each full one to the nested
 * Source, a MediaStreamSource that the media pipeline pulls from through GetSampleAsync. Start
 * builds a new Source and, on the UI dispatcher, creates a hidden MediaElement, first asking the
 * user to pause background music if needed. Stop flags the player and removes the element on the
 * dispatcher. Samples that arrive before the element exists, or after Stop, are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace Circuit.Metro
{
	public class SilverlightAudioPlayer : AudioPlayer
	{
		/// <summary>
		/// Length of each buffer in milliseconds; it sets how many samples go into one media
		/// sample.
		/// </summary>
		private const int BufferTimeMillis=100;

		private int _sampleRate;
		private Panel _parent;

		private Source _source;
		private MediaElement _element;

		private bool _stopped;
		private Buffer _activeBuffer;
		private int _nextBufferIndex;

		/// <summary>
		/// Integer division, so at a clamped rate of 16384 this is 100*16384/1000 = 1638 samples,
		/// or 3276 bytes.
		/// </summary>
		private int NumSamplesPerBuffer
		{
			get
			{
				return BufferTimeMillis * _sampleRate/1000;
			}
		}

		public SilverlightAudioPlayer(int simFrequency, Panel parent)
			: base(simFrequency)
		{
			// Clamps the rate to the range 4096 to 16384: 44100 becomes 16384 and 2000 becomes
			// 4096.
			_sampleRate=Math.Max(Math.Min(simFrequency, 16384), 4096);
			_parent=parent;
			_volume=1;
			Start();
		}

		public override void EmitSample(CirSim circuit, double volts)
		{
			if (_stopped)
			{
				return;
			}

			if (_element==null)
			{
				return;
			}

			// Buffers are created lazily, so the first sample after a hand-off starts the next
			// buffer; index 2 gets timestamp 2000000.
			if (_activeBuffer==null)
			{
				long timestamp = _nextBufferIndex*1000000L;
				_nextBufferIndex++;
				_activeBuffer=new Buffer(timestamp, NumSamplesPerBuffer);
			}

			short sampleValue=GetSampleValueFromVoltage(volts);
			_activeBuffer.AddSample(sampleValue);
			// Only full buffers reach the source; a partly filled buffer is discarded by Stop or
			// Start.
			if (_activeBuffer.IsCompleted)
			{
				_source.AddCompletedBuffer(_activeBuffer);
				_activeBuffer=null;
			}
		}

		public bool IsStopped
		{
			get
			{
				return _stopped;
			}
		}

		public void Start()
		{
			_source=new Source(_sampleRate);
			_nextBufferIndex=0;
			_activeBuffer=null;
			_stopped=false;

			// The element has to be created on the UI thread; the _stopped check inside covers a
			// Stop that ran before this callback.
			_parent.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					if (_stopped)
					{
						return;
					}

					bool startAudio=true;
					if (Microsoft.Xna.Framework.Media.MediaPlayer.State==Microsoft.Xna.Framework.Media.MediaState.Playing)
					{
						// _askedToPause is static, so the prompt appears at most once per process;
						// after Cancel, later Starts stay silent while music plays.
						if (_askedToPause)
						{
							startAudio=false;
						}
						else
						{
							string message = "You are currently listening to music. To use the audio elements, this music will have to be paused.\r\n\r\nPress 'OK' to pause your music, or press 'Cancel' to continue listening and prevent iCircuit from playing its own audio.";
							MessageBoxResult result = MessageBox.Show(message, "Music Playing in Background", MessageBoxButton.OKCancel);
							startAudio=(result==MessageBoxResult.OK);
							_askedToPause=true;
							if (startAudio)
							{
								Microsoft.Xna.Framework.Media.MediaPlayer.Pause();
							}
						}
					}

					if (startAudio)
					{
						// Once the source is attached, the pipeline calls OpenMediaAsync and then
						// GetSampleAsync.
						_element=new MediaElement { Visibility=Visibility.Collapsed, Volume=1 };
						_element.SetSource(_source);
						_parent.Children.Add(_element);
					}
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
			});
		}

		public override void Stop()
		{
			// These flags are set at once so EmitSample stops buffering immediately; removing the
			// element waits for the dispatcher.
			_stopped=true;
			_activeBuffer=null;
			_source=null;
			_parent.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					if (_element!=null)
					{
						_element.Stop();
						_parent.Children.Remove(_element);
						_element=null;
					}
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
			});
		}

		private static bool _askedToPause;

		/// <summary>
		/// Delivers buffers to the pipeline in FIFO order. If the pipeline asks while the queue is
		/// empty, GetSampleAsync sets _waitingForCompletedBuffer and the next AddCompletedBuffer
		/// answers that request; otherwise buffers wait in the queue until requested.
		/// </summary>
		private class Source : MediaStreamSource
		{
			private int _sampleRate;
			private List<Buffer> _buffers=new List<Buffer>();
			private object _buffersLock=new object();
			private MediaStreamDescription _streamDescription;
			private bool _waitingForCompletedBuffer;

			public Source(int sampleRate)
			{
				_sampleRate=sampleRate;
				// Hex text with the sample rate and twice the sample rate embedded, each
				// byte-swapped by ToLittleEndian before formatting.
				string header = string.Format("01000100{0:X8}{1:X8}020010000000", ToLittleEndian((uint)_sampleRate), ToLittleEndian((uint)(2*_sampleRate)));
				_streamDescription=new MediaStreamDescription(MediaStreamType.Audio, new Dictionary<MediaStreamAttributeKeys, string>
				{
					{ MediaStreamAttributeKeys.CodecPrivateData, header }
				});
			}

			public void AddCompletedBuffer(Buffer b)
			{
				bool reportCompletedBuffer;

				Buffer buffer=null;
				lock (_buffersLock)
				{
					// The flag and the queue change under the same lock, so a pending request and
					// a new buffer can't miss each other; the report itself runs outside the lock.
					reportCompletedBuffer=_waitingForCompletedBuffer;
					_buffers.Add(b);
					if (reportCompletedBuffer)
					{
						buffer=_buffers[0];
						_buffers.RemoveAt(0);
					}
				}
				if (reportCompletedBuffer)
				{
					ReportCompletedBuffer(buffer);
				}
			}

			/// <summary>
			/// Reverses byte order: 16384 (0x00004000) becomes 0x00400000.
			/// </summary>
			private static uint ToLittleEndian(uint x)
			{
				return ((x & 0x000000ff) << 24) + ((x & 0x0000ff00) << 8) +
				       ((x & 0x00ff0000) >> 8) + ((x & 0xff000000) >> 24);
			}

			protected override void CloseMedia()
			{
			}

			protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Reports the whole buffer stream from offset 0 with its byte count and timestamp.
			/// </summary>
			private void ReportCompletedBuffer(Buffer b)
			{
				_waitingForCompletedBuffer=false;
				MediaStreamSample msSample = new MediaStreamSample(_streamDescription, b.Stream, 0, b.ByteCount, b.Timestamp,
															new Dictionary<MediaSampleAttributeKeys, string>());
				ReportGetSampleCompleted(msSample);
			}

			protected override void GetSampleAsync(MediaStreamType mediaStreamType)
			{
				Buffer b=null;
				lock (_buffersLock)
				{
					b=_buffers.Count>0 ? _buffers[0] : null;
					if (b!=null)
					{
						_buffers.RemoveAt(0);
					}
					else
					{
						_waitingForCompletedBuffer=true;
					}
				}

				if (b==null)
				{
					// Nothing is queued, so this reports progress and leaves the request pending
					// for AddCompletedBuffer.
					ReportGetSampleProgress(0);
				}
				else
				{
					ReportCompletedBuffer(b);
				}
			}

			protected override void OpenMediaAsync()
			{
				Dictionary<MediaSourceAttributesKeys, string> dictionary = new Dictionary<MediaSourceAttributesKeys, string>();
				dictionary.Add(MediaSourceAttributesKeys.CanSeek, "false");
				dictionary.Add(MediaSourceAttributesKeys.Duration, 536870911.ToString());

				List<MediaStreamDescription> list = new List<MediaStreamDescription>();
				list.Add(_streamDescription);

				ReportOpenMediaCompleted(dictionary, list);
			}

			protected override void SeekAsync(long seekToTime)
			{
				// Only a seek to 0 succeeds; any other position throws.
				if (seekToTime==0)
				{
					ReportSeekCompleted(0);
				}
				else
				{
					throw new NotSupportedException("Only able to seek to 0");
				}
			}

			protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Stores 16-bit samples in memory through a BinaryWriter, two bytes per sample.
		/// </summary>
		private class Buffer
		{
			private readonly MemoryStream _stream;
			private readonly BinaryWriter _writer;
			private readonly int _maxSamples;
			private int _numSamples;

			public Stream Stream
			{
				get
				{
					return _stream;
				}
			}
			public long Timestamp
			{
				get;
				private set;
			}
			public int ByteCount
			{
				get
				{
					return _numSamples*2;
				}
			}
			public bool IsCompleted
			{
				get
				{
					return _numSamples==_maxSamples;
				}
			}
			public double Progress
			{
				get
				{
					return ((double)_numSamples)/_maxSamples;
				}
			}

			public Buffer(long timestamp, int maxSamples)
			{
				Timestamp=timestamp;
				_maxSamples=maxSamples;
				// Capacity is preset to the full buffer size in bytes.
				_stream=new MemoryStream(_maxSamples*2);
				_writer=new BinaryWriter(_stream);
				_numSamples=0;
			}

			/// <summary>
			/// Has no bound check; callers stop adding once IsCompleted is true.
			/// </summary>
			public void AddSample(short sample)
			{
				_writer.Write(sample);
				_numSamples++;
			}
		}
	}
}
