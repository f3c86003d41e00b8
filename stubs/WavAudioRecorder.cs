// Stands in for the phone's microphone (XnaAudioRecorder, which the page hands CirSim through
// NewAudioRecorder): instead of recording, it reads its samples from a WAV file.
using System.IO;
using System.Text;

namespace Circuit.Stubs
{
	/// <summary>
	/// Gives the first channel of a 16-bit PCM WAV file, one sample per ReadSample, resampled by
	/// linear interpolation from the file's rate to the sim frequency. After the file's end, or
	/// after Stop, it gives silence.
	/// </summary>
	public class WavAudioRecorder : IAudioRecorder
	{
		double[] _samples;
		int _fileRate;
		long _readCount;

		public WavAudioRecorder(int simFrequency, string path)
		{
			SimFrequency = simFrequency;
			using (var r = new BinaryReader(File.OpenRead(path)))
			{
				var riff = ReadId(r);
				r.ReadInt32(); // RIFF size
				if (riff != "RIFF" || ReadId(r) != "WAVE")
					throw new InvalidDataException(path + " is not a WAV file");
				int format = 0, channels = 0, bits = 0;
				while (_samples == null)
				{
					var id = ReadId(r);
					int size = r.ReadInt32();
					if (id == "fmt ")
					{
						format = r.ReadInt16();
						channels = r.ReadInt16();
						_fileRate = r.ReadInt32();
						r.ReadBytes(6); // bytes per second, block align
						bits = r.ReadInt16();
						r.ReadBytes(size - 16);
					}
					else if (id == "data")
					{
						if (format != 1 || bits != 16)
							throw new InvalidDataException(path + " is not 16-bit PCM");
						_samples = new double[size / (2 * channels)];
						for (int i = 0; i != _samples.Length; i++)
						{
							_samples[i] = r.ReadInt16() / 32768.0;
							r.ReadBytes(2 * (channels - 1));
						}
					}
					else
					{
						// Chunks are padded to an even size.
						r.ReadBytes(size + (size & 1));
					}
				}
			}
		}

		static string ReadId(BinaryReader r)
		{
			var id = r.ReadBytes(4);
			if (id.Length < 4)
				throw new InvalidDataException("WAV file ends before its data");
			return Encoding.ASCII.GetString(id);
		}

		public int SimFrequency { get; private set; }

		public double ReadSample()
		{
			double t = (double)_readCount++ * _fileRate / SimFrequency;
			int i = (int)t;
			if (i >= _samples.Length)
				return 0;
			double next = i + 1 < _samples.Length ? _samples[i + 1] : _samples[i];
			return _samples[i] + (next - _samples[i]) * (t - i);
		}

		public void Stop()
		{
			_samples = new double[0];
		}
	}
}
