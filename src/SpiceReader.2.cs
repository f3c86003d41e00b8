using Circuit.Elements;

namespace Circuit
{
    public class SpiceReader
    {
        /// <summary>
        /// The body is empty, so any text leaves circuit unchanged.
        /// </summary>
        public void Read(string text, CirSim circuit)
        {
        }
    }
}
