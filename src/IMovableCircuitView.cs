using System.Drawing;

namespace Circuit
{
    /// <summary>
    /// A circuit view that can be scrolled.
    /// </summary>
    public interface IMovableCircuitView : ICircuitView
    {
        /// <summary>
        /// Moves the view's content by a delta in the coordinates of the view's parent.
        /// </summary>
        void Translate(PointF superViewDelta);
    }
}
