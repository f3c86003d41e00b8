/*
 * Three touch modes that draw wires by dragging a finger. SnappingWiringMode opens an edit on
 * touch start and builds a stroke of grid-snapped points through OnEndPointMoved on each move. On
 * release it either adds one wire per segment and closes the edit, or cancels it. DirectWiringMode
 * keeps just a start point and a current end point. WiringMode also calls AutoRoutePath on that
 * two-point path during the drag and again with true from its AddWires override on release, and it
 * draws a reticle colored by the end hit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Circuit.Elements;
using CrossGraphics;

namespace Circuit
{
    public class SnappingWiringMode : InteractionMode
    {
        protected class Stroke
        {
            public readonly List<CircuitPoint> Points = new List<CircuitPoint>();
        }

        /// <summary>
        /// True from the touch that opens the edit until the release that closes or cancels it;
        /// TouchesBegan adds a stroke only when this is false, so one stroke is built at a time.
        /// </summary>
        private bool _wiring;
        protected List<Stroke> _strokes = new List<Stroke>();
        private IntPtr _wiringTouch = IntPtr.Zero;


        public SnappingWiringMode(ICircuitView view)
            : base(view)
        {
        }

        public override bool TouchesShouldBegin(CirSim circuit, CanvasTouch[] touches)
        {
            return true;
        }

        public override bool DelaysContentTouches { get { return false; } }

        /// <summary>
        /// Returns true when the stroke changed. endPoint is rejected if it repeats a point
        /// already in the stroke, if the new segment overlaps an earlier one, or if it crosses an
        /// element.
        /// </summary>
        protected virtual bool OnEndPointMoved(CirSim circuit, CircuitPoint endPoint)
        {
            bool addedWirePoint = false;
            var stroke = _strokes[_strokes.Count - 1];
            var wc = stroke.Points.Count - 1;

            bool overlapsPoint = false;
            // First rule: an end point equal to any point already in the stroke is rejected, so
            // the stroke never revisits a point.
            for (int i = 0; i < stroke.Points.Count && !overlapsPoint; i++)
            {
                var wp = stroke.Points[i];
                if (endPoint.X == wp.X && endPoint.Y == wp.Y)
                {
                    overlapsPoint = true;
                }
            }


            // Second rule, applied once a segment exists: the candidate segment from the last
            // point to endPoint must not overlap any existing segment.
            if (!overlapsPoint && (stroke.Points.Count > 1))
            {
                var op1 = stroke.Points[wc];
                var op2 = endPoint;

                for (int i = 0; i < stroke.Points.Count - 1 && !overlapsPoint; i++)
                {
                    var wp1 = stroke.Points[i];
                    var wp2 = stroke.Points[i + 1];

                    overlapsPoint = LineSegment.SegmentsOverlap(wp1, wp2, op1, op2);
                }
            }

            if (!overlapsPoint)
            {
                // Third rule: the candidate segment must not cross an element.
                overlapsPoint = circuit.LineSegmentOverlapsElement(
                    stroke.Points[wc],
                    endPoint);
            }

            if (!overlapsPoint)
            {
                bool addOld = true;
                // If the new segment runs in the same direction as the last one, the last point
                // moves to endPoint instead of a point being added, so straight runs stay one
                // segment. Example: (0,0),(16,0) with endPoint (32,0) gives both angles 0 and
                // leaves (0,0),(32,0).
                if (wc > 0)
                {
                    int hx = stroke.Points[wc].X - stroke.Points[wc - 1].X;
                    int hy = stroke.Points[wc].Y - stroke.Points[wc - 1].Y;

                    int vx = endPoint.X - stroke.Points[wc].X;
                    int vy = endPoint.Y - stroke.Points[wc].Y;


                    var angle1 = Math.Atan2(hy, hx);
                    var angle2 = Math.Atan2(vy, vx);

                    // Atan2 returns doubles, so equal directions are compared with a small
                    // tolerance.
                    if (Math.Abs(angle2 - angle1) < 0.0001)
                    {
                        addedWirePoint = true;
                        addOld = false;
                        stroke.Points[wc] = endPoint;
                    }
                }

                if (addOld)
                {
                    stroke.Points.Add(endPoint);
                    addedWirePoint = true;
                }
            }
            return addedWirePoint;
        }


        public override void TouchesBegan(CirSim circuit, CanvasTouch[] touches)
        {
            var t = touches[0];
            var point = t.CanvasLocation;


            var hit = circuit.HitTest(point);
            // A touch on an element's body, away from its points and posts, starts wiring only
            // when that element is a wire.
            if (hit.Element != null && hit.Point == null && hit.Post == null)
            {
                if (!(hit.Element is WireElm))
                {
                    // That wasn't a wiring touch, 
                    // Whatever it was, it certainly doesn't deserve to start wiring
                    return;
                }
            }

            if (!_wiring)
            {
                // The edit stays open until TouchesEnded closes or cancels it; the stroke starts
                // at the snapped touch location.
                circuit.BeginEdit("Wiring");
                _wiringTouch = t.Handle;
                var stroke = new Stroke();
                stroke.Points.Add(circuit.Snap(t.CanvasLocation));
                _strokes.Add(stroke);
                _wiring = true;
            }
        }

        public override void TouchesMoved(CirSim circuit, CanvasTouch[] touches)
        {
            if (!_wiring) return;

            var redraw = false;
            var t = touches.FirstOrDefault(x => x.Handle == _wiringTouch);
            if (t == null) return;

            var point = t.CanvasLocation;
            var endPoint = circuit.Snap(point);


            // A redraw happens only when the stroke actually changed.
            redraw = redraw || OnEndPointMoved(circuit, endPoint);

            if (redraw)
            {
                View.RedrawInter();
            }
        }

        public override bool TouchesEnded(CirSim circuit, CanvasTouch[] touches)
        {
            var ret = false;

            if (!_wiring) return ret;
            // Only lifting the touch that started the stroke ends wiring; other lifts return false
            // and leave the stroke running.
            if (_wiringTouch == IntPtr.Zero) return ret;

            var t = touches.FirstOrDefault(x => x.Handle == _wiringTouch);
            if (t == null) return ret;


            // Committing needs exactly one stroke with at least two points, otherwise the edit is
            // cancelled. Wires containing the first or last point are split there before the new
            // wires are added.
            if (_strokes.Count == 1 && _strokes[0].Points.Count > 1)
            {
                var stroke = _strokes[0];
                circuit.SplitWiresContainingPoint(stroke.Points.First());
                circuit.SplitWiresContainingPoint(stroke.Points.Last());
                AddWires(circuit, stroke.Points);

                circuit.CleanupWiring();
                circuit.SetNeedsAnalysis();
                circuit.EndEdit();
                ret = true;
            }
            else
            {
                circuit.CancelEdit();
            }

            // State is cleared either way, so the next touch starts a fresh stroke.
            _wiring = false;
            _strokes.Clear();

            _wiringTouch = IntPtr.Zero;

            View.RedrawInter();

            return ret;
        }

        protected virtual void AddWires(CirSim circuit, List<CircuitPoint> ps)
        {
            // One wire per consecutive pair: n points give n-1 wires, so (0,0),(32,0),(32,16)
            // gives two.
            for (int i = 0; i < ps.Count - 1; i++)
            {
                var p1 = ps[i];
                var p2 = ps[i + 1];

                var e = circuit.ConstructWire(p1.X, p1.Y, p2.X, p2.Y);
                circuit.AddElement(e);
            }
        }

        public override void Draw(CirSim circuit, IGraphics g, float pointsPerInch)
        {
            g.SetColor(circuit.Theme.WiringLineColor);

            foreach (var stroke in _strokes)
            {
                // Each stroke is drawn as one run of segments, 4 wide.
                g.BeginLines(true);
                for (int i = 0; i < stroke.Points.Count - 1; i++)
                {
                    var p1 = stroke.Points[i];
                    var p2 = stroke.Points[i + 1];

                    g.DrawLine(p1.X, p1.Y, p2.X, p2.Y, 4);
                }
                g.EndLines();
            }
        }
    }


    public class DirectWiringMode : SnappingWiringMode
    {
        public DirectWiringMode(ICircuitView view)
            : base(view)
        {
        }

        /// <summary>
        /// Keeps at most two points: the first differing end point is appended and later ones
        /// replace it, with no overlap or element checks. Returns false when the snapped end has
        /// not changed.
        /// </summary>
        protected override bool OnEndPointMoved(CirSim circuit, CircuitPoint endPoint)
        {
            var stroke = _strokes[_strokes.Count - 1];
            var wc = stroke.Points.Count - 1;

            var p = stroke.Points[wc];
            if (p.X != endPoint.X || p.Y != endPoint.Y)
            {
                if (wc == 0)
                {
                    stroke.Points.Add(endPoint);
                }
                else
                {
                    stroke.Points[wc] = endPoint;
                }
                return true;
            }
            return false;
        }
    }

    public class WiringMode : DirectWiringMode
    {
        /// <summary>
        /// Copy of the last path routed during the drag; routing is skipped while the snapped path
        /// matches it.
        /// </summary>
        private List<CircuitPoint> _lastAutoRoute = null;
        private bool _goodHit;
        private CircuitPoint _lastPoint;

        public WiringMode(ICircuitView view)
            : base(view)
        {
        }

        protected override bool OnEndPointMoved(CirSim circuit, CircuitPoint endPoint)
        {
            // After the base update the path has at most two points; routing runs only once it has
            // two and differs from the last routed copy.
            var result = base.OnEndPointMoved(circuit, endPoint);

            if (_strokes.Count > 0 && _strokes[0].Points.Count > 1)
            {
                var path = _strokes[0].Points;
                if (DifferentThanLastAutoRoute(path))
                {
                    _lastAutoRoute = new List<CircuitPoint>(path);
                    _lastPoint = _lastAutoRoute.LastOrDefault();

                    // Each new route first calls DeleteAutoRouted(true) and then AutoRoutePath
                    // with false. The end is hit tested with a quarter-grid tolerance and counts
                    // as good on any wire, or on another element only at a post.
                    circuit.DeleteAutoRouted(true);
                    var hit = circuit.HitTest(new PointF(_lastPoint.X, _lastPoint.Y), circuit.GridSize / 4);
                    _goodHit = hit != null && hit.Element != null;
                    if (_goodHit && !(hit.Element is WireElm))
                    {
                        _goodHit = hit.Post != null;
                    }

                    circuit.AutoRoutePath(_lastAutoRoute, false);
                }
            }

            return result;
        }

        protected bool DifferentThanLastAutoRoute(List<CircuitPoint> path)
        {
            // Null means nothing has been routed yet, so the first two-point path always routes;
            // otherwise points are compared one by one with Equals.
            if (_lastAutoRoute == null) return true;
            if (_lastAutoRoute.Count != path.Count) return true;

            for (int i = 0; i < path.Count; i++)
            {
                if (!path[i].Equals(_lastAutoRoute[i]))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void AddWires(CirSim circuit, List<CircuitPoint> ps)
        {
            // Clearing the drag state also hides the reticle; the stroke is passed to
            // AutoRoutePath with true instead of being added as straight wires.
            _lastAutoRoute = null;
            _lastPoint = null;
            _goodHit = false;
            circuit.AutoRoutePath(ps, true);
        }

        /// <summary>
        /// True while the current end point lies on a wire or on an element's post.
        /// </summary>
        public bool GoodHit { get { return _goodHit; } }

        public override void Draw(CirSim circuit, IGraphics g, float pointsPerInch)
        {
            base.Draw(circuit, g, pointsPerInch);

            // The reticle shows only after a route has been tried. ss is half the reticle size in
            // grid cells, rounded and at least 1. Example: pointsPerInch 160 and GridSize 16 give
            // reticle 106.56, then 106.56/16/2 = 3.33, plus 0.5 truncates to 3, so cs is 48.
            if (_lastPoint != null)
            {
                var color = _goodHit ? circuit.Theme.ReticleOnNodeColor : circuit.Theme.ReticleBadColor;
                
                var reticle = (float)(0.666 * pointsPerInch);
                var ss = (int)((reticle / circuit.GridSize / 2) + 0.5f);
                if (ss < 1) ss = 1;
                var cs = ss * circuit.GridSize;

                g.SetColor(color);
                // Both crosshair lines reach cs * 1000.2 each way and are 10 wide, in the good or
                // bad theme color.
                float xa = cs * (_goodHit ? 1000.2f : 1000.2f);
                float ya = (_goodHit ? 10f : 10f);
                g.DrawLine(_lastPoint.X - xa, _lastPoint.Y, _lastPoint.X + xa, _lastPoint.Y, ya);
                g.DrawLine(_lastPoint.X, _lastPoint.Y - xa, _lastPoint.X, _lastPoint.Y + xa, ya);
            }
        }
    }
}
