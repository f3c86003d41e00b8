/*
 * Routes drawing and touch input for a circuit canvas to the current interaction mode, which
 * starts as editing and is replaced by SetMoveMode or SetWiringMode. Each touch event goes to the
 * mode first. Then the first touch's canvas location is snapped by the circuit and kept as
 * LastCircuitPoint, which AddElement uses as the insertion position. The circuit is read from the
 * view on every access. A touch ending in wiring mode without wiring switches to move mode.
 */
using System;
using CrossGraphics;
using System.Linq;

namespace Circuit
{
    public class CircuitEditor : GraphicsCanvasDelegate
    {
        /// <summary>
        /// Separate entity keys let the graphics group the interaction overlay apart from the
        /// background and circuit drawing.
        /// </summary>
        readonly object _interEnt = new object();
        readonly object _bgEnt = new object();
        ICircuitView _view;
        InteractionMode _inter;

        public CircuitEditor(ICircuitView view)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            _view = view;
            _inter = new EditingMode(_view);
            LastCircuitPoint = new CircuitPoint(0, 0);
        }

        public bool IsMoveMode
        {
            get { return _inter != null && _inter is MoveMode; }
        }

        public event EventHandler WiringModeEnded;

        public void SetMoveMode()
        {
            //
            // Force the end of wiring if necessary
            //
            if (_inter != null && _inter is WiringMode)
            {
                // Copying the handler to a local keeps it from becoming null between the check and
                // the call if a subscriber detaches meanwhile.
                var h = WiringModeEnded;
                if (h != null)
                    h(this, EventArgs.Empty);
            }
            _inter = new MoveMode(_view);
        }

        public void SetWiringMode()
        {
            _inter = new WiringMode(_view);
        }

        public void AddElement(CircuitElm elm)
        {
            // Brackets the insertion between BeginEdit and EndEdit, labelled with the element's
            // type name, such as "Add " plus that name.
            Circuit.BeginEdit("Add " + elm.ElementTypeName);
            Circuit.InsertDump(elm.dump(), LastCircuitPoint);
            Circuit.EndEdit();
        }

        CirSim Circuit
        {
            get { return _view.Circuit; }
        }

        public override void Draw(IGraphics g)
        {
            base.Draw(g);

            var sim = _view.Circuit;

            // With no circuit loaded only the base drawing happens.
            if (sim == null)
                return;

            g.BeginEntity(_bgEnt);
            sim.DrawBackground(g, true);

            sim.Draw(g);

            g.BeginEntity(_interEnt);
            _inter.Draw(sim, g, 160);
        }

        public CircuitPoint LastCircuitPoint { get; set; }

        public override void TouchesBegan(CanvasTouch[] touches)
        {
            base.TouchesBegan(touches);
            _inter.TouchesBegan(_view.Circuit, touches);
            // First throws if the array is empty, so every touch event must carry at least one
            // touch.
            var t = touches.First();
            LastCircuitPoint = _view.Circuit.Snap(t.CanvasLocation);
        }
        public override bool TouchesMoved(CanvasTouch[] touches)
        {
            base.TouchesMoved(touches);
            _inter.TouchesMoved(_view.Circuit, touches);
            var t = touches.First();
            LastCircuitPoint = _view.Circuit.Snap(t.CanvasLocation);
            return true;
        }
        public override void TouchesEnded(CanvasTouch[] touches)
        {
            base.TouchesEnded(touches);
            var didWiring = _inter.TouchesEnded(_view.Circuit, touches);
            var t = touches.First();
            LastCircuitPoint = _view.Circuit.Snap(t.CanvasLocation);

            // If a wiring mode reports that no wiring happened, the editor leaves wiring, and
            // SetMoveMode raises WiringModeEnded.
            if (!didWiring && _inter is WiringMode)
            {
                SetMoveMode();
            }
        }
    }
}
