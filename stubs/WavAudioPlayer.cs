// Stands in for the phone's audio output (SilverlightAudioPlayer in src/Metro, which the page hands
// CirSim through NewAudioPlayer): instead of playing the samples it writes them to a WAV file.
using System.IO;
using System.Text;

namespace Circuit.Stubs
{
	/// <summary>
	/// Writes every emitted sample to a 16-bit mono PCM WAV file at the sim frequency. Stop
	/// completes the header and closes the file; later samples are dropped.
	/// </summary>
	public class WavAudioPlayer : AudioPlayer
	{
		BinaryWriter _writer;
		int _sampleCount;

		public WavAudioPlayer(int simFrequency, string path)
			: base(simFrequency)
		{
			// Full scale, as the phone's player.
			_volume = 1;
			_writer = new BinaryWriter(File.Create(path));
			WriteHeader();
		}

		/// <summary>
		/// True once Stop has closed the file, as on the phone's player.
		/// </summary>
		public bool IsStopped
		{
			get { return _writer == null; }
		}

		public override void EmitSample(CirSim circuit, double volts)
		{
			if (_writer == null)
				return;
			_writer.Write(GetSampleValueFromVoltage(volts));
			_sampleCount++;
		}

		public override void Stop()
		{
			if (_writer == null)
				return;
			_writer.Seek(0, SeekOrigin.Begin);
			WriteHeader();
			_writer.Dispose();
			_writer = null;
		}

		void WriteHeader()
		{
			int dataBytes = 2 * _sampleCount;
			_writer.Write(Encoding.ASCII.GetBytes("RIFF"));
			_writer.Write(36 + dataBytes);
			_writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			_writer.Write(16);
			_writer.Write((short)1); // PCM
			_writer.Write((short)1); // mono
			_writer.Write(SimFrequency);
			_writer.Write(2 * SimFrequency); // bytes per second
			_writer.Write((short)2); // bytes per sample
			_writer.Write((short)16); // bits per sample
			_writer.Write(Encoding.ASCII.GetBytes("data"));
			_writer.Write(dataBytes);
		}
	}
}
