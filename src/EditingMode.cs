/*
 * Turns canvas touches into selection and editing. A touch on an element selects it, and dragging
 * it either moves one of its endpoints or moves the whole selection. A touch on empty space draws
 * a lasso that selects an area when lifted. TouchesBegan records which touch handle drives the
 * element drag and which drives the lasso, and TouchesMoved acts only on those handles.
 * TouchesEnded commits the move as one edit or applies the selection, then resets the shared
 * fields. When MoveInRealTime is false, the selection is previewed as a moving container through
 * the events and applied to the circuit only on release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Circuit.Elements;
using CrossGraphics;

namespace Circuit
{
    public class EditingMode : InteractionMode
    {
        #region SelectionChanged
        
        /// <summary>
        /// Snapshot of the selection handed to container listeners; Translation is the unsnapped
        /// offset of post 0's drag target from post 0's current position.
        /// </summary>
        public class ElementsContainer
        {
            public PointF Translation { get; set; }

            public List<CircuitElm> Elements { get; set; }

            public ElementsContainer(IEnumerable<CircuitElm> elms)
            {
                Elements = new List<CircuitElm>(elms);
            }
        }

        /// <summary>
        /// Every event starts with an empty delegate, so raising one with no subscribers does not
        /// throw.
        /// </summary>
        public event Action<List<CircuitElm>> SelectionChanged = delegate { };

        public event Action<ElementsContainer> ShowContainer = delegate { };

        public event Action<ElementsContainer> ContainerMoved = delegate { };

        public event Action<ElementsContainer> HideContainer = delegate { };

        private void OnSelectionChanged(List<CircuitElm> selElements)
        {
            SelectionChanged(selElements);
        }
        #endregion

        #region Fields
        /// <summary>
        /// IntPtr.Zero in either handle means no touch drives that gesture; separate handles let an
        /// element drag and a lasso be tracked at once.
        /// </summary>
        private IntPtr _selElmTouchHandle = IntPtr.Zero;
        private IntPtr _selAreaTouchHandle = IntPtr.Zero;


        private CircuitElm _selElm;             // the element that was selected when we started dragging
        private Boolean _performedMove;         // we actually dragged an element
        private PointF _selElmOffsetFromPost0;  // distance between post 0 and mouse point at start of drag
        /// <summary>
        /// Read after a possible ClearSelection but before this element is marked selected, so it
        /// is 0 for a newly tapped element and the group size when a selected element is touched;
        /// values under 2 allow endpoint moves.
        /// </summary>
        private int _numSel;


        private CirSim.Hit _hit;
        private CircuitPoint _lastGridPoint;
        private CircuitPoint _lastDragPoint;
        /// <summary>
        /// Becomes true after the first MovePointTo of a drag, so later steps call
        /// ContinueMovePointTo instead.
        /// </summary>
        private bool _movedPoint;
        private bool _selChanged = false;
        private Polygon _selAreaPoints = new Polygon();
        private CrossGraphics.Color _selectColorLight;

        /// <summary>
        /// Exists from the first move of a preview-mode drag until the touch ends.
        /// </summary>
        private ElementsContainer _moveContainer;

        #endregion

        #region Implementation
        /// <summary>
        /// True moves the selection on the circuit at each grid step; false only previews the move
        /// through the container events and applies it once in TouchesEnded.
        /// </summary>
        public bool MoveInRealTime { get; set; }

        public EditingMode(ICircuitView view)
            : base(view)
        {
            MoveInRealTime = false;
        }
        #endregion

        #region InteractionTools
        /// <summary>
        /// Claims the touch only when it lands on an element.
        /// </summary>
        public override bool TouchesShouldBegin(CirSim circuit, CanvasTouch[] touches)
        {
            var t = touches[0];
            var point = t.CanvasLocation;

            var hit = circuit.HitTest(point);
            return hit.Element != null;
        }

        public override void TouchesBegan(CirSim circuit, CanvasTouch[] touches)
        {
            var t = touches[0];
            var point = t.CanvasLocation;

            _lastGridPoint = circuit.Snap(point);

            _hit = circuit.HitTest(point);

            // A double tap never starts a drag: on a switch body with no endpoint hit it toggles
            // the switch, on any other element it opens the editor.
            if (t.TapCount == 2)
            {
                if (_hit.Element is SwitchElm && !_hit.Point.HasValue)
                {
                    circuit.DoSwitchDown((SwitchElm)_hit.Element);
                }
                else if (_hit.Element != null)
                {
                    View.ShowElementEditor(_hit.Element);
                }
            }
            else
            {

                // see if we begin to dragging a selected item
                if (_hit.Element != null)
                {
                    _selElm = _hit.Element;
                    _selChanged = false;

                    // Touching an unselected element replaces the selection; touching one already
                    // selected keeps the group so it is dragged together.
                    if (!_selElm.Selected)
                    {
                        circuit.ClearSelection();
                        _selChanged = true;
                    }

                    _numSel = circuit.NumSelectedElements;
                    _selElm.Selected = true;


                    _performedMove = false;

                    _selElmTouchHandle = t.Handle;

                    var p = t.CanvasLocation;
                    // The grab offset from post 0 keeps the element under the finger instead of
                    // jumping post 0 to it. Example: touch at (40,20) with post 0 at (32,16) gives
                    // offset (8,4).
                    _selElmOffsetFromPost0.X = p.X - _selElm.getPost(0).X;
                    _selElmOffsetFromPost0.Y = p.Y - _selElm.getPost(0).Y;


                    if (_selChanged)
                    {
                        OnSelectionChanged(circuit.GetSelectedElements());
                        View.RedrawCircuit();
                    }
                }
                else if (_selAreaTouchHandle == IntPtr.Zero)
                {
                    // Set only when no lasso is running, so a second finger on empty space cannot
                    // replace it.
                    _selAreaTouchHandle = t.Handle;
                }
            }
        }

        /// <summary>
        /// True when the drag reshapes the element by one endpoint rather than moving it: an
        /// endpoint was hit, fewer than two elements were selected and the element is resizable.
        /// </summary>
        private bool IsMovingPoint { get { return _hit != null && (_hit.Point != null && _numSel < 2 && _hit.Element.IsResizable); } }

        public override void TouchesMoved(CirSim circuit, CanvasTouch[] touches)
        {
            // Only touches whose handles were stored in TouchesBegan are acted on; other fingers
            // are ignored.
            var t = touches.FirstOrDefault(x => x.Handle == _selElmTouchHandle);
            var sa = touches.FirstOrDefault(x => x.Handle == _selAreaTouchHandle);


            if (t != null && _hit != null)
            {
                var p = t.CanvasLocation;

                var dx = 0;
                var dy = 0;

                var realSnapPoint = circuit.Snap(p);
                _lastDragPoint = new CircuitPoint(p.X, p.Y);
                View.RedrawInter();

                if (IsMovingPoint)
                {
                    // Endpoint mode counts movement in grid steps since the last snapped point,
                    // then advances that point.
                    dx = realSnapPoint.X - _lastGridPoint.X;
                    dy = realSnapPoint.Y - _lastGridPoint.Y;
                    _lastGridPoint = realSnapPoint;
                }
                else
                {

                    // Whole-element mode: post 0's target is the touch minus the grab offset,
                    // snapped, and the delta is measured from post 0's current position. Example:
                    // if the target snaps to (48,32) and post 0 is at (32,32), dx is 16 and dy is
                    // 0.
                    var snapPoint = new PointF(p.X - _selElmOffsetFromPost0.X, p.Y - _selElmOffsetFromPost0.Y);
                    var snapGridPoint = circuit.Snap(snapPoint);

                    dx = snapGridPoint.X - _selElm.getPost(0).X;
                    dy = snapGridPoint.Y - _selElm.getPost(0).Y;

                    if (_moveContainer == null && !MoveInRealTime)
                    {
                        // The container is created on the first move and keeps the selection as it
                        // was then.
                        _moveContainer = new ElementsContainer(circuit.GetSelectedElements());
                        ShowContainer(_moveContainer);
                    }

                    if (_moveContainer != null && !MoveInRealTime)
                    {
                        // The unsnapped target is used here, so the preview follows the finger
                        // smoothly while the final move in TouchesEnded is snapped.
                        _moveContainer.Translation = new PointF(snapPoint.X - _selElm.getPost(0).X, snapPoint.Y - _selElm.getPost(0).Y);
                        ContainerMoved(_moveContainer);
                    }
                }

                if (dx != 0 || dy != 0)
                {
                    // BeginEdit runs once per drag, on the first non-zero step, so a touch that
                    // never crosses a grid step opens no edit; the edit is named after the element
                    // when only one is selected.
                    if (!_performedMove)
                    {
                        List<CircuitElm> list = circuit.GetSelectedElements();

                        if (list.Count == 1)
                        {
                            circuit.BeginEdit("Move " + list[0].Title);
                        }
                        else
                        {
                            circuit.BeginEdit("Move Selected");
                        }
                        _performedMove = true;
                    }

                    // Did our hit test find a point that has a wire, but we are currently moveing a wire
                    // this often occurs on connection points between wires
                    // We don't want to move the wire when we are wanting to move the point
                    if (!_movedPoint && _hit.Point != null && _numSel < 2 && _hit.Element is WireElm)
                    {
                        // Before the first point move, the first other resizable non-wire element
                        // with a point equal to the hit point takes over the hit, with its point
                        // index and no post.
                        var hitPoint = _hit.CurrentCircuitPoint;

                        var pointFixed = false;
                        foreach (var e in circuit.GetAllElements())
                        {
                            if (pointFixed) break;
                            if (e == _hit.Element) continue;
                            if (!e.IsResizable) continue;
                            if (e is WireElm) continue;

                            for (int i = 0; i < 2; i++)
                            {
                                CircuitPoint point = e.GetPoint(i);
                                if (point.Equals(hitPoint))
                                {
                                    _hit.Element = e;
                                    _hit.Point = i;
                                    _hit.Post = null;
                                    
                                    pointFixed = true;
                                    
                                }
                            }
                        }

                    }

                    if (_movedPoint)
                    {
                        // Later steps continue the same point move; if the hit has no point,
                        // _movedPoint is cleared and the next step falls through to the other
                        // branches.
                        if (_hit.Point != null)
                        {
                            circuit.ContinueMovePointTo(_hit.Element, _hit.Point.Value, realSnapPoint.X, realSnapPoint.Y);
                        }
                        else
                        {
                            _movedPoint = false;
                        }
                    }
                    else if (_hit.Point != null && _numSel < 2 && _hit.Element.IsResizable)
                    {
                        circuit.MovePointTo(_hit.Element, _hit.Point.Value, realSnapPoint.X, realSnapPoint.Y);
                        _movedPoint = true;
                    }
                    else if (MoveInRealTime)
                    {
                        // In preview mode nothing moves here; the container carries the move until
                        // release.
                        circuit.MoveSelected(dx, dy); // drag selected element(s)
                    }


                    View.RedrawCircuit();
                }
            }
            else if (sa != null)
            {
                // The lasso is seeded with the touch location on its first move. A new point is
                // added only once the finger is more than half a grid cell from the last one; with
                // GridSize 16 that is over 8 units.
                if (_selAreaPoints.Count == 0)
                {
                    var p = sa.CanvasLocation;
                    _selAreaPoints.AddPoint(p);
                }

                var newPoint = sa.CanvasLocation;
                var oldPoint = _selAreaPoints.Points[_selAreaPoints.Count - 1];
                var dist = PointEx.DistanceTo(oldPoint, newPoint);
                if (dist > circuit.GridSize / 2)
                {
                    _selAreaPoints.AddPoint(newPoint);
                }

                View.RedrawInter();
            }
        }

        public override bool TouchesEnded(CirSim circuit, CanvasTouch[] touches)
        {

            var t = touches.FirstOrDefault(x => x.Handle == _selElmTouchHandle);
            var sa = touches.FirstOrDefault(x => x.Handle == _selAreaTouchHandle);

            if (t != null)
            {
                // The overlay is hidden whether or not a move happened, and the next drag makes a
                // new one.
                if (_moveContainer != null && !MoveInRealTime)
                {
                    HideContainer(_moveContainer);
                }

                // Committing a drag: preview mode applies the grid-snapped container offset once,
                // each selected element is merged into wires, wiring is cleaned up, and the edit
                // opened in TouchesMoved is closed.
                if (_performedMove)
                {
                    if (_moveContainer != null && !MoveInRealTime)
                    {
                        circuit.MoveSelected(circuit.SnapGrid(_moveContainer.Translation.X), circuit.SnapGrid(_moveContainer.Translation.Y));
                    }

                    var selElms = circuit.GetSelectedElements();
                    foreach (var elm in selElms)
                    {
                        // if we move an element, and one of the terminals is in the middle of a wire,
                        // merge that wire into a point-to-point wire, and adjust the other wire accordingly
                        circuit.MergeElementIntoWires(elm);
                    }
                    circuit.CleanupWiring();
                    circuit.EndEdit();
                    _performedMove = false;
                }
                else
                {
                    // No move means a tap, and listeners get the selection. The edit menu is
                    // hidden when the tap changed the selection and shown when the element was
                    // already selected.
                    OnSelectionChanged(circuit.GetSelectedElements());

                    if (_selChanged)
                    {
                        View.HideSelectionEditMenu();
                    }
                    else
                    {
                        View.ShowSelectionEditMenu(touches[0]);
                    }
                }

                // Clearing _hit makes IsMovingPoint false until the next touch.
                _moveContainer = null;
                _movedPoint = false;
                _selElmTouchHandle = IntPtr.Zero;
                _hit = null;
            }
            else if (sa != null)
            {
                if (_selAreaPoints.Count == 0)
                {
                    // A lasso with no points was a tap on empty space: it clears any selection, or
                    // with nothing selected opens the menu through the overload taking false.
                    var numSelected = circuit.NumSelectedElements;
                    if (numSelected > 0)
                    {
                        circuit.ClearSelection();
                        View.HideSelectionEditMenu();
                        OnSelectionChanged(circuit.GetSelectedElements());
                    }
                    else
                    {
                        View.ShowSelectionEditMenu(touches[0], false);
                    }
                }
                else
                {
                    // The lasso is emptied after SelectArea so Draw stops showing it.
                    circuit.SelectArea(_selAreaPoints.Points);
                    _selAreaPoints.Clear();
                    OnSelectionChanged(circuit.GetSelectedElements());
                    View.RedrawInter();
                    View.RedrawCircuit();
                }

                _selAreaTouchHandle = IntPtr.Zero;

            }

            // A null drag point stops the endpoint crosshair in Draw.
            _lastDragPoint = null;

            View.RedrawInter();

            return true;

        }

        public override void Draw(CirSim circuit, IGraphics g, float pointsPerInch)
        {
            if (_lastDragPoint != null && IsMovingPoint)
            {
                // Built from the theme once, on first draw, and reused afterwards.
                if (_selectColorLight == null) _selectColorLight = circuit.Theme.SelectColor.WithAlpha(64);
                g.SetColor(_selectColorLight);
                var size = 10000;
                var width = 10000;
                g.DrawLine(_lastDragPoint.X - size, _lastDragPoint.Y, _lastDragPoint.X + size, _lastDragPoint.Y, 10);
                g.DrawLine(_lastDragPoint.X, _lastDragPoint.Y - width, _lastDragPoint.X, _lastDragPoint.Y + width, 10);
            }

            // The lasso is filled translucent and outlined in the full select color.
            if (_selAreaPoints.Count > 0)
            {
                g.SetColor(circuit.Theme.SelectColor.WithAlpha(64));
                var poly = _selAreaPoints;
                g.FillPolygon(poly);

                g.SetColor(circuit.Theme.SelectColor);
                g.DrawPolygon(poly, 2);
            }
        }
        #endregion
    }
}
