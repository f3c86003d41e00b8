using CrossGraphics;

namespace Circuit
{
    /// <summary>
    /// A way of handling touches on the circuit (editing, moving, wiring). CircuitEditor passes
    /// it the touches and lets it draw its overlay above the circuit.
    /// </summary>
    public abstract class InteractionMode
    {
        protected ICircuitView View { get; private set; }

        protected InteractionMode(ICircuitView view)
        {
            View = view;
        }

        /// <summary>
        /// Whether the mode claims these touches; touches it does not claim are left to the host,
        /// for scrolling.
        /// </summary>
        public abstract bool TouchesShouldBegin(CirSim circuit, CanvasTouch[] touches);

        /// <summary>
        /// Whether the host holds touches back for a moment to see if they start a scroll before
        /// handing them to the mode. A mode that claims every touch says false.
        /// </summary>
        public virtual bool DelaysContentTouches { get { return true; } }

        public abstract void TouchesBegan(CirSim circuit, CanvasTouch[] touches);

        public abstract void TouchesMoved(CirSim circuit, CanvasTouch[] touches);

        /// <summary>
        /// Returns false when the touch did nothing in this mode (a wiring touch that wired
        /// nothing), so the editor can leave the mode.
        /// </summary>
        public abstract bool TouchesEnded(CirSim circuit, CanvasTouch[] touches);

        public abstract void Draw(CirSim circuit, IGraphics g, float pointsPerInch);
    }
}
