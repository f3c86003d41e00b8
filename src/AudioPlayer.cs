/*
 * Base class for audio output. Subclasses receive simulated voltages through EmitSample and turn
 * them into signed 16-bit samples with GetSampleValueFromVoltage, which scales by the volume that
 * both the class and its subclasses share.
 */
using System;

namespace Circuit
{
    public abstract class AudioPlayer
    {
        protected double _volume = 0.8;

        public AudioPlayer(int simFrequency)
        {
            SimFrequency = simFrequency;
        }

        public virtual int SimFrequency { get; private set; }

        protected short GetSampleValueFromVoltage(double volts)
        {
            double volts_abs = Math.Abs(volts);
            short e = 0;
            // Voltages from -1 to 1 scale linearly, and anything beyond that is clipped to plus or
            // minus volume times short.MaxValue. For example, 0.5 V at volume 0.8 gives
            // 0.5*0.8*32767 = 13106.8, which the cast truncates to 13106.
            if (volts_abs <= 1)
                e = (short)(volts * _volume * short.MaxValue);
            else if (volts < 0)
                e = (short)((-_volume) * short.MaxValue);
            else
                e = (short)(_volume * short.MaxValue);
            return e;
        }

        public abstract void EmitSample(CirSim circuit, double volts);
        public abstract void Stop();

        public virtual double Volume
        {
            get { return _volume; }
            set { _volume = value; }
        }
    }
}
