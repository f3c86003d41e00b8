namespace Circuit
{
    /// <summary>
    /// A microphone, made by CirSim.NewAudioRecorder for the simulation's sample rate.
    /// </summary>
    public interface IAudioRecorder
    {
        /// <summary>
        /// Samples per second: one sample is read per simulation time step.
        /// </summary>
        int SimFrequency { get; }

        /// <summary>
        /// The next recorded sample, from -1 to 1. When no sample has arrived yet it returns 0.
        /// </summary>
        double ReadSample();

        void Stop();
    }
}
