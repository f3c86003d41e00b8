/*
 * Adds panning to editing. A gesture that starts on an element goes to the editing logic with
 * real-time moves, while one that starts on empty space scrolls the view by the finger's movement.
 * activeTouches holds every finger currently down, so the choice is made when the first touches
 * arrive and the gesture finishes only when the last one lifts. A scroll gesture that never moved
 * is replayed to the base class as a tap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossGraphics;

namespace Circuit
{
    public class MoveMode : EditingMode
    {
        IMovableCircuitView _cv;
        Dictionary<IntPtr, CanvasTouch> activeTouches = new Dictionary<IntPtr, CanvasTouch>();
        private bool canScroll;
        private bool isScrolling;

        public MoveMode(ICircuitView cv)
            : base(cv)
        {
            // _cv is null when the view is not an IMovableCircuitView; scrolling then never
            // happens and moves go to the base class.
            _cv = cv as IMovableCircuitView;
            MoveInRealTime = true;
        }

        public override void TouchesBegan(CirSim circuit, CanvasTouch[] touches)
        {
            foreach (var tt in touches)
            {
                activeTouches[tt.Handle] = tt;
            }

            // Equal counts mean these are the only touches down, so the gesture is starting;
            // fingers added later do not change the choice.
            if (touches.Length == activeTouches.Count)
            {
                var t = touches[0];
                var hit = circuit.HitTest(t.CanvasLocation);

                if (hit.Element != null)
                {
                    canScroll = false;
                    base.TouchesBegan(circuit, touches);
                }
                else
                {
                    canScroll = true;
                    return;
                }
            }
        }


        public override void TouchesMoved(CirSim circuit, CanvasTouch[] touches)
        {
            if (canScroll && _cv != null)
            {
                var touch = touches[0];

                isScrolling = true;
                // Only the first touch's step from its previous location pans the view.
                var dx = touch.SuperCanvasLocation.X - touch.SuperCanvasPreviousLocation.X;
                var dy = touch.SuperCanvasLocation.Y - touch.SuperCanvasPreviousLocation.Y;

                _cv.Translate(new System.Drawing.PointF(dx, dy));

            }
            else
            {
                base.TouchesMoved(circuit, touches);
            }

        }

        public override bool TouchesEnded(CirSim circuit, CanvasTouch[] touches)
        {
            foreach (var tt in touches)
            {
                try
                {
                    activeTouches.Remove(tt.Handle);
                }
                catch (Exception)
                {
                }
            }

            var handled = false; 

            // if all touches are complete, then process this as a single end touch
            if (activeTouches.Count == 0)
            {
                if (!canScroll)
                {
                    handled = base.TouchesEnded(circuit, touches);
                }
                else if (canScroll && !isScrolling)
                {
                    // A scroll start that never moved is a tap on empty space. The first touch is
                    // replayed through base TouchesBegan and TouchesEnded, which clear the
                    // selection or open the menu.
                    var firstTouches = touches.Take(1).ToArray();
                    base.TouchesBegan(circuit, firstTouches);
                    handled = base.TouchesEnded(circuit, firstTouches);
                }

                // The mode flags reset only once every finger is up.
                canScroll = false;
                isScrolling = false;
            }

            return handled;

        }
    }

}
