/*
 * Records circuit values over simulated time and draws them as scope traces, with a table of
 * measurements below the graph. Simulation steps call StartIteration, which stamps a shared time
 * buffer and asks each track to sample. Draw takes a snapshot of the tracks and lays out the
 * graph, the value table and the control strip, and it caches the resulting TimeGraph that the
 * touch handlers need for panning, zooming and probing. The track list is shared between the
 * simulation thread and the UI under a reader/writer lock. Settings and permanent tracks go out
 * through Dump and come back through ReadDump as one space-separated line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using CrossGraphics;

namespace Circuit
{
    /// <summary>
    /// Acts as a canvas delegate for drawing and touches, as an editable object for the settings
    /// panel, and raises PropertyChanged("Tracks") whenever the track list changes.
    /// </summary>
    public class Scope : CrossGraphics.GraphicsCanvasDelegate, IEditable, INotifyPropertyChanged
    {
        /// <summary>
        /// Auto-chosen display durations are clamped to the range between these two bounds; the
        /// upper one is also the fallback for a non-positive duration read from a dump.
        /// </summary>
        public const double MinAutoDisplayDuration = 1e-6;
        public const double MaxAutoDisplayDuration = 5;
        private const int InitialNumSamples = 100;
        /// <summary>
        /// Row height of the value table. Draw recomputes it from the font metrics before use;
        /// ToggleActive(PointF) reads the last value to map a tap to a row.
        /// </summary>
        private float _valueHeight = 20;
        private float _textHeight = 20;

        /// <summary>
        /// The number of time slots a display duration is split into. StartIteration divides
        /// DisplayDuration by it to get the record interval and does nothing when it is below 1.
        /// </summary>
        public int NumSamples { get; set; }
        public bool Stacked { get; set; }
        /// <summary>
        /// Blend factor between overlaid (0) and fully stacked (1) layouts, used by Draw when
        /// Stacked is on.
        /// </summary>
        public double StackedAmount { get; set; }
        public bool ShowValues { get; set; }
        public int MaxTracks { get; set; }

        /// <summary>
        /// Simulation times of the recorded samples. It is indexed by the same history positions as
        /// each track's values, which lets WriteCsv pair a time with a value.
        /// </summary>
        private TrackValues _times;
        private List<ScopeTrack> _tracks;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True while DisplayDuration holds an automatically computed value; Draw clears it after 2
        /// s so the duration tracks changing signal frequencies.
        /// </summary>
        private bool _autoDecidedDuration;
        public bool AutoDecideDuration { get; set; }
        public double DisplayDuration { get; set; }
        private long _autoDecidedDurationMillis = CirSim.GetCurrentTimeMillis();

        /// <summary>
        /// The last range computed from all tracks while auto range is on; GetEditValuesInternal
        /// copies it into the manual fields.
        /// </summary>
        private double AutoValueMin, AutoValueMax;
        public bool AutoDecideValueRange { get; set; }
        public double ManualValueMin { get; set; }
        public double ManualValueMax { get; set; }

        public event EventHandler NeedsDisplay;

        /// <summary>
        /// Copying the delegate into a local first means a handler removed on another thread
        /// between the check and the call cannot leave a null to invoke.
        /// </summary>
        private void SetNeedsDisplay()
        {
            var d = NeedsDisplay;
            if (d != null)
            {
                d(this, EventArgs.Empty);
            }
       }

        public bool Paused { get; set; }
        private ScopeCursor _cursor;
        /// <summary>
        /// Touches currently down, keyed by native handle. Two entries mean a two-finger gesture in
        /// TouchesMoved.
        /// </summary>
        private Dictionary<IntPtr, CanvasTouch> activeTouches = new Dictionary<IntPtr, CanvasTouch>();
        /// <summary>
        /// Draw uses this to run the deleted-track cleanup at most once a second.
        /// </summary>
        private DateTime _lastCleanTime = DateTime.MinValue;

        /// <summary>
        /// Identity keys passed to graphics.BeginEntity so the graphics layer can group the value
        /// table, the controls, the traces, the time axis and the cursor.
        /// </summary>
        private readonly object _graphEntity = new object();
        private readonly object _uiEntity = new object();
        private readonly object _valuesEntity = new object();
        private readonly object _timeEntity = new object();
        private readonly object _cursorEntity = new object();
        private CrossGraphics.Button recordButton;
        private Font _valueFont = Font.SystemFontOfSize (16);
        private int _nextColor = 0;
		//The object below is used to synchronize access to the tracks collection
		//accross multiple threads.
		private ReaderWriterLockSlim _tracksLock = new ReaderWriterLockSlim();

        public bool HasCursor {
            get { return (_cursor != null); }
        }

        public Scope()
        {
            this.AutoDecideDuration = true;
            this._autoDecidedDuration = false;
            this.DisplayDuration = MaxAutoDisplayDuration;
            this.AutoDecideValueRange = true;
            this.ManualValueMin = -5;
            this.ManualValueMax = 5;
            this.NumSamples = InitialNumSamples;
            this.Stacked = true;
            this.StackedAmount = 1.0;
            this.MaxTracks = 8;
            this.ShowValues = true;
            this._times = new TrackValues();
            this._tracks = new List<ScopeTrack>();

            recordButton = new CrossGraphics.Button()
            {
                Title = "RECORD",
                Font = CrossGraphics.Font.BoldSystemFontOfSize(10),
                PaddingTop = 2,
                PaddingBottom = 2,
            };
            // Tapping the record button toggles recording: a paused scope stops sampling in
            // StartIteration and freezes the time offset in Draw.
            recordButton.Click += (a, b) =>
            {
                Paused = !Paused;
                SetNeedsDisplay();
            };
        }

        public void BeginEdit(string name)
        {
        }
        /// <summary>
        /// Settings changes are applied one at a time by SetEditValue, so closing the edit only
        /// needs a redraw.
        /// </summary>
        public void EndEdit()
        {
            SetNeedsDisplay();
        }

        /// <summary>
        /// Height grows with the number of tracks only when stacked; otherwise it is sized as for
        /// one track. For example, 3 stacked tracks give 42.86 × 3 + 257.14 = 385.72.
        /// </summary>
        public float PreferredHeight
        {
            get {
                int numTracks = 1;
                if (this.Stacked == true)
                {
                    try
                    {
                        _tracksLock.EnterReadLock();
                        numTracks = _tracks.Count;
                    }
                    finally
                    {
                        _tracksLock.ExitReadLock();
                    }
                }

                // An empty scope still reserves room for one track.
                if (numTracks < 1)
                {
                    numTracks = 1;
                }

                return 42.86f * numTracks + 257.14f;
            }
        }

        #region EditableMethods
        /// <summary>
        /// Returns the entry whose ValueIndex matches, or null. The elm argument is ignored because
        /// all settings belong to this scope.
        /// </summary>
        public EditInfo GetEditValue(object elm, int index)
        {
            foreach (var edit in this.EditValues)
            {
                if (edit.ValueIndex == index)
                {
                    return edit;
                }
            }

            return null;
        }

        /// <summary>
        /// The heading of the scope's settings.
        /// </summary>
        public override string ToString()
        {
            return "Scope";
        }

        /// <summary>
        /// Stamps each settings entry with this scope as its owner before handing it out.
        /// </summary>
        public IEnumerable<EditInfo> EditValues
        {
            get
            {
                foreach (var edit in this.GetEditValuesInternal())
                {
                    edit.Circuit = this;
                    yield return edit;
                }
            }
        }

        /// <summary>
        /// The ValueIndex numbers here (0, 10, 11, 20, 21, 22) are the keys SetEditValue switches
        /// on, so the two must change together.
        /// </summary>
        private IEnumerable<EditInfo> GetEditValuesInternal()
        {
            EditInfo ei;

            ei = new EditInfo("Stacked", this.Stacked);
            ei.Section = "";
            ei.ValueIndex = 0;
            yield return ei;

            ei = new EditInfo("Auto Duration", this.AutoDecideDuration);
            ei.Section = "Time Axis";
            ei.ValueIndex = 10;
            yield return ei;

            ei = new EditInfo("Duration (s)", this.DisplayDuration);
            ei.Section = "Time Axis";
            ei.ValueIndex = 11;
            yield return ei;

            ei = new EditInfo("Auto Values", this.AutoDecideValueRange);
            ei.Section = "Value Axis";
            ei.ValueIndex = 20;
            yield return ei;

            // Enumerating the settings has a side effect: while auto range is on, the manual
            // fields are overwritten with the last auto range, so turning auto off starts from the
            // range that was on screen.
            if (this.AutoDecideValueRange)
            {
                this.ManualValueMax = this.AutoValueMax;
                this.ManualValueMin = this.AutoValueMin;
            }
            ei = new EditInfo("Min Value", this.ManualValueMin);
            ei.Section = "Value Axis";
            ei.ValueIndex = 21;
            yield return ei;

            ei = new EditInfo("Max Value", this.ManualValueMax);
            ei.Section = "Value Axis";
            ei.ValueIndex = 22;
            yield return ei;
        }

        /// <summary>
        /// Applies one setting from the panel. The change is wrapped in BeginEdit/EndEdit on the
        /// first circuit this scope reads from, unless an edit is already open there; when no track
        /// exists there is no circuit and no wrapping.
        /// </summary>
        public void SetEditValue(EditInfo ei)
        {
            CirSim cir = Circuits.FirstOrDefault();
            bool beganEdit = false;
            if (cir != null && !cir.IsEditing)
            {
                cir.BeginEdit("Edit Scope Settings");
                beganEdit = true;
            }

            if (ei.ValueIndex == 0)
            {
                this.Stacked = ei.checkbox.Checked;
                OnPropertyChanged("Stacked");
            }
            else if (ei.ValueIndex == 10)
            {
                // Only a real change resets the auto flag, so Draw recomputes the duration on its
                // next pass.
                if (AutoDecideDuration != ei.checkbox.Checked)
                {
                    AutoDecideDuration = ei.checkbox.Checked;
                    _autoDecidedDuration = false;
                }
            }
            else if (ei.ValueIndex == 11)
            {
                // A non-positive duration is ignored. A positive one switches off auto duration so
                // Draw will not overwrite the typed value.
                if (ei.Value > 0) //must be positive
                {
                    AutoDecideDuration = false;
                    _autoDecidedDuration = false;
                    DisplayDuration = ei.Value;
                }
            }
            else if (ei.ValueIndex == 20)
            {
                if (AutoDecideValueRange != ei.checkbox.Checked)
                {
                    AutoDecideValueRange = ei.checkbox.Checked;
                }
            }
            else if (ei.ValueIndex == 21)
            {
                // Typing either bound switches the value axis to manual.
                AutoDecideValueRange = false;
                ManualValueMin = ei.Value;
            }
            else if (ei.ValueIndex == 22)
            {
                AutoDecideValueRange = false;
                ManualValueMax = ei.Value;
            }

            if (beganEdit)
            {
                cir.EndEdit();
            }
        }
        #endregion EditableMethods

        /// <summary>
        /// Serialises the settings line followed by one "expression color" pair per permanent
        /// track; auto-added and deactivated tracks are not saved.
        /// </summary>
        public string Dump(List<CircuitElm> elms)
        {
            //Before dumping, we must clean out any deleted elements
            CleanoutDeletedElementTracks();

            //o 0 0 0 scopeStacked autoDecideTimeBase duration autoDecideValueRange minValue maxValue

            var sb = new StringBuilder();
            // Four zero placeholders come first, and ReadDump skips exactly four numbers, so both
            // sides must keep that count. Invariant culture keeps decimals as "." whatever the
            // user's locale. Defaults give "o 0 0 0 0 1 1 5 1 -5 5".
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "o {0} {1} {2} {3} {4} {5} {6} {7} {8} {9}", 0, 0, 0, 0,
                this.Stacked ? 1 : 0,
                this.AutoDecideDuration ? 1 : 0,
                this.DisplayDuration,
                this.AutoDecideValueRange ? 1 : 0,
                this.ManualValueMin,
                this.ManualValueMax);

            //Start the read lock
            try
            {
                _tracksLock.EnterReadLock();

                // followed by a space separated list of plots to draw
                const string sep = " ";
                foreach (var track in _tracks
                    .Where(x => x.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent))
                {
                    sb.Append(sep);
                    // The expression is percent-escaped so its own spaces cannot break the
                    // space-separated token stream; ReadDump unescapes it.
                    sb.Append(Uri.EscapeDataString(track.Expression.Dump(_tracks, elms)));
                    //The dumped string may contain spaces so we should use some other reserved character to separate the fields.
                    //I'll use space for backwards compatibility.
                    sb.Append(" ");
                    sb.Append(track.ColorIndex);
                }
                //End the read lock
            }
            finally
            {
                _tracksLock.ExitReadLock();
            }

            return sb.ToString();
        }

        //o 0 0 0 scopeStacked autoDecideTimeBase duration autoDecideValueRange minValue maxValue
        public void ReadDump(StringTokenizer st, List<CircuitElm> elms)
        {
            //Start the write lock
            try
            {
                _tracksLock.EnterWriteLock();

                // The four placeholder fields are read and discarded.
                st.nextDouble();
                st.nextDouble();
                st.nextDouble();
                st.nextDouble();

                this.Stacked = (st.nextInt() > 0);
                this.AutoDecideDuration = (st.nextInt() > 0);
                this.DisplayDuration = st.nextDouble();
                // A zero or negative stored duration would make a useless time axis, so the
                // maximum auto duration is used instead.
                if (this.DisplayDuration <= 0)
                {
                    this.DisplayDuration = MaxAutoDisplayDuration;
                }
                this.AutoDecideValueRange = (st.nextInt() > 0);
                this.ManualValueMin = st.nextDouble();
                this.ManualValueMax = st.nextDouble();

                //Save to a temporary list for now so we may throw away any broken tracks
                var dump_tracks = new List<ScopeTrack>();

                //Also remember the original expression strings so that we don't overwrite these later if the other ends up being broken
                var dump_expressions = new List<string>();

                var dump_colors = new List<int>();

                // the remaining tokens are the plots
                var chStr = st.nextToken();
                // The expression token is read before the test, so a pair is handled only when a
                // color token still follows its expression.
                while (st.hasMoreTokens())
                {
                    var expression = Uri.UnescapeDataString(chStr);
                    dump_expressions.Add(expression);

                    var colorIdx = st.nextInt();
                    dump_colors.Add(colorIdx);

                    // Tracks are created with no expression at first; expressions are parsed in
                    // the second loop once all tokens are consumed.
                    var track = new ScopeTrack(this, null, ScopeTrackRetentionPolicy.Permanent);

                    dump_tracks.Add(track);
                    chStr = st.nextToken();
                }

                for (int i = 0; i < dump_expressions.Count; i++)
                {
                    ScopeTrack track = dump_tracks[i];
                    // Each expression is parsed with its own tokenizer against the element list. A
                    // null result marks the track as broken, and that track is dropped below.
                    track.Expression = ScopeExpression.ReadDump(new StringTokenizer(dump_expressions[i]), elms);
                    track.ColorIndex = dump_colors[i];
                    // Elements used by a loaded track take the track's color as their highlight,
                    // matching circuit parts to their traces.
                    if (track.Expression != null)
                    {
                        foreach (CircuitElm elm in track.Expression.Elements)
                        {
                            // Set the CircuitElm's HighlightColor to be the ScopeTrack's color
                            elm.HighlightColor = track.Color;
                        }
                    }
                }
                {
                    //Do the coalesce of tracks all at once now
                    _tracks.Clear();

                    var validTracks = dump_tracks.Where(x => x.Expression != null);

                    _tracks.AddRange(validTracks);
                }

                //End the write lock
            }
            finally
            {
                // The notification and duration reset run in finally, so listeners hear about the
                // change even when parsing throws part way through.
                _tracksLock.ExitWriteLock();

                _autoDecidedDuration = false; //always recalculate the display duration once the tracks are modified

                OnPropertyChanged("Tracks");
            }
        }

        public int NumTracks
        {
            get {
                try
                {
                    _tracksLock.EnterReadLock();

                    return _tracks.Count;
                }
                finally
                {
                    _tracksLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Lists every track whose expression uses the given element, checked under the read lock.
        /// </summary>
        public List<ScopeTrack> GetElementRefs(CircuitElm elm)
        {
            var refs = new List<ScopeTrack>();

            //Start the read lock
            try
            {
                _tracksLock.EnterReadLock();

                foreach (var track in _tracks)
                {
                    if (track.Expression.UsesElement(elm))
                    {
                        refs.Add(track);
                    }
                }

				//End the read lock
            }
			finally
			{
				_tracksLock.ExitReadLock();
			}

            return refs;
        }

        public void RemoveElement(CircuitElm elm)
        {
            //Start the write lock
            try
            {
                _tracksLock.EnterWriteLock();

                // Builds a new filtered list instead of removing in place, dropping every track
                // that references the element.
                _tracks = _tracks
                    .Where(t => !t.Expression.UsesElement(elm))
                    .ToList();
            }
            finally
            {
                _tracksLock.ExitWriteLock();
                OnPropertyChanged("Tracks");
            }
        }

        /// <summary>
        /// Finds the track that plots exactly this element's value index. Only single-value
        /// expressions can match, so composite expressions using the element are not returned.
        /// </summary>
        public ScopeTrack GetTrack(CircuitElm elm, int index)
        {
            //Start the read lock
            try
            {
                _tracksLock.EnterReadLock();

                foreach (var item in _tracks)
                {
                    var vref = item.Expression as ScopeValueRef;
                    if (vref != null && vref.Element == elm && vref.ValueIndex == index)
                    {
                        return item;
                    }
                }

                return null;
            }
            finally
            {
                _tracksLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate without holding the lock while other threads add
        /// or remove tracks.
        /// </summary>
        public List<ScopeTrack> GetTracks()
        {
            //Start the read lock
            try
            {
                _tracksLock.EnterReadLock();
               
                return new List<ScopeTrack>(_tracks);
            }
            finally
            {
                _tracksLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Return all the circuit simulations that we derive information from
        /// </summary>
        public List<CirSim> Circuits
        {
            get {
                // The dictionary is used as a set, so each circuit appears once however many
                // tracks reference it.
                Dictionary<CirSim, int> circs = new Dictionary<CirSim,int>();
                foreach (ScopeTrack track in this.GetTracks())
                {
                    foreach (CircuitElm elm in track.Expression.Elements)
                    {
                        circs[elm.Circuit] = 1;
                    }
                }
                return circs.Keys.ToList();
            }
        }

        public void RemoveTrack(ScopeTrack track)
        {
            //Start the write lock
            try
            {
                _tracksLock.EnterWriteLock();

                _tracks.Remove(track);

                // Once the last track is gone, auto duration is switched back on so the next
                // signal picks its own time scale.
                if (_tracks.Count == 0)
                {
                    AutoDecideDuration = true;
                    _autoDecidedDuration = false;
                }
            }
            finally
            {
                _tracksLock.ExitWriteLock();
                OnPropertyChanged("Tracks");
            }
        }

        private void OnPropertyChanged(string name) {
            var c = this.PropertyChanged;
            if (c != null) {
                c(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The explicit color is applied after AddTrack has picked a color index, so this color
        /// wins over the one from that index.
        /// </summary>
        public ScopeTrack AddTrack(CircuitElm elm, int index, CrossGraphics.Color color, ScopeTrackRetentionPolicy retpol)
        {
            var track = AddTrack(elm, index, retpol);
            track.Color = color;
            return track;
        }

        /// <summary>
        /// Appends a new track for one element value. When the scope is full, tracks are evicted
        /// first: the earliest non-permanent track goes, or the earliest track of all when every
        /// track is permanent.
        /// </summary>
        public ScopeTrack AddTrack(CircuitElm elm, int index, ScopeTrackRetentionPolicy retpol)
        {
            ScopeTrack track = null;
            //Start the write lock
            try
            {
                _tracksLock.EnterWriteLock();

                // This is a loop rather than a single removal so a MaxTracks lowered below the
                // current count is enforced too.
                while (_tracks.Count >= this.MaxTracks)
                {
                    //Remove the oldest non-permanent track if there is one
                    //If not remove the oldest track

                    var oldest = _tracks.FirstOrDefault(t => t.RetentionPolicy != ScopeTrackRetentionPolicy.Permanent);

                    if (oldest != null)
                    {
                        _tracks.Remove(oldest);
                    }
                    else
                    {
                        _tracks.RemoveAt(0);
                    }
                }

                track = new ScopeTrack(this, new ScopeValueRef(elm, index), retpol);
                _tracks.Add(track);
                _autoDecidedDuration = false;
            }
            finally
            {
                _tracksLock.ExitWriteLock();
                OnPropertyChanged("Tracks");
            }

            // The color is chosen after the write lock is released. GetNewUnusedColorIndex takes a
            // read lock, and a ReaderWriterLockSlim with its default no-recursion policy throws if
            // that is attempted while holding the write lock.
            track.ColorIndex = GetNewUnusedColorIndex(track);
     
            return track;
        }

        /// <summary>
        /// Vertical distance from one stacked track's top to the next: the frame height minus
        /// 16-pixel gaps, shared equally, plus one gap. For a 300-pixel frame with 3 tracks: (300 −
        /// 32) / 3 + 16 ≈ 105.3.
        /// </summary>
        public float StackedSeparation(RectangleF frame)
        {
            if (_tracks.Count < 1) {
                return 100;
            }
            float sep = 16;
            float ch = (frame.Height - sep * (_tracks.Count-1)) / _tracks.Count;
            return ch + sep;
        }

        /// <summary>
        /// Go through all the tracks with deleted backing elements and we need to remove them from the tracks list
        /// </summary>
        private void CleanoutDeletedElementTracks()
        {
            // Doomed tracks are collected first and removed after the scan, because a List cannot
            // be modified while foreach is enumerating it.
            List<ScopeTrack> trackstoDel = null;

            //Start the write lock
            try
            {
                _tracksLock.EnterWriteLock();

                foreach (var track in _tracks)
                {
                    var todel = false;
                    foreach (var elm in track.Expression.Elements)
                    {
                        todel = todel || elm.Deleted;
                    }
                    // A deactivated track survives 1.5 s after deactivation, which leaves time to
                    // tap it again and restore it before it is removed.
                    todel = todel ||
                        track.RetentionPolicy == ScopeTrackRetentionPolicy.Deactivated &&
                        (DateTime.UtcNow - track.DeactivationTime).TotalSeconds >= 1.5;

                    if (todel)
                    {
                        if (trackstoDel == null)
                        {
                            trackstoDel = new List<ScopeTrack>();
                        }
                        trackstoDel.Add(track);
                    }
                }

                if (trackstoDel != null)
                {
                    foreach (var item in trackstoDel)
                    {
                        this._tracks.Remove(item);
                    }
                }
            }
            finally
            {
                _tracksLock.ExitWriteLock();

                // Listeners are notified only when something was actually removed, since Draw
                // calls this once a second.
                if (trackstoDel != null)
                {
                    OnPropertyChanged("Tracks");
                }
            }
        }

        /// <summary>
        /// Cycles a track's retention: deactivated and auto-added tracks become permanent, and
        /// permanent tracks become deactivated with a timestamp that starts the 1.5 s removal
        /// countdown.
        /// </summary>
        public void ToggleActive(ScopeTrack track)
        {
            //Cycle through ScopeTrackRetentionPolicy
            switch (track.RetentionPolicy)
            {
                case ScopeTrackRetentionPolicy.Deactivated:
                    track.RetentionPolicy = ScopeTrackRetentionPolicy.Permanent;
                    // A reactivated track gets a fresh color; an auto-added track being pinned
                    // keeps the color it already shows.
                    track.ColorIndex = GetNewUnusedColorIndex(track);
                    break;

                case ScopeTrackRetentionPolicy.AutoAdded:
                    track.RetentionPolicy = ScopeTrackRetentionPolicy.Permanent;
                    break;

                case ScopeTrackRetentionPolicy.Permanent:
                    track.RetentionPolicy = ScopeTrackRetentionPolicy.Deactivated;
                    track.DeactivationTime = DateTime.UtcNow;
                    break;
            }

            OnPropertyChanged("Tracks");
        }

        /// <summary>
        /// Maps a tap in the value table to a track row and toggles it. Returns true when the tap
        /// hit a track row, even if that row vanished before the lock was taken, and false for taps
        /// outside the table or on the header.
        /// </summary>
        public bool ToggleActive(PointF loc)
        {
            if (!_valsRect.Contains(loc))
            {
                return false;
            }

            var valy = loc.Y - _valsRect.Top;
            // With 28-pixel rows, a tap 60 pixels below the table top gives row 2, which after
            // skipping the header becomes track index 1.
            var vali = (int)(valy / _valueHeight);

            //Skip the header row
            vali--;

            if (0 <= vali && vali < this.NumTracks)
            {
                ScopeTrack track = null;
                try
                {
                    _tracksLock.EnterReadLock();
                    // The index is checked again under the lock because the track count can change
                    // after the NumTracks check above.
                    if (vali < _tracks.Count)
                    {
                        track = _tracks[vali];
                    }
                }
                finally
                {
                    _tracksLock.ExitReadLock();
                }

                if (track != null)
                {
                    this.ToggleActive(track);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the first color index not used by any other track, searching from a rotating
        /// start, and then advances that start. With 4 colors, a start of 1 and indices 1 and 2 in
        /// use, it returns 3 and moves the start to 2.
        /// </summary>
        private int GetNewUnusedColorIndex(ScopeTrack forTrack)
        {
            var numColors = ScopeTrack.NumScopeColors;
            var used = new bool[numColors];

            try
            {
                _tracksLock.EnterReadLock();

                foreach (ScopeTrack track in _tracks)
                {
                    // The track being colored is excluded, so it can keep or reuse its own index.
                    // Out-of-range indices are ignored rather than marking anything.
                    if (track != forTrack && 0 <= track.ColorIndex && track.ColorIndex < numColors)
                    {
                        used[track.ColorIndex] = true;
                    }
                }
            }
            finally
            {
                _tracksLock.ExitReadLock();
            }

            //Fall back to round-robin if every color is in use
            var result = _nextColor;
            for (int i = 0; i < numColors; i++)
            {
                var idx = (_nextColor + i) % numColors;
                if (!used[idx])
                {
                    result = idx;
                    break;
                }
            }
            _nextColor = (_nextColor + 1) % numColors;
            return result;
        }

        #region event handlers
        /// <summary>
        /// Tests only the first touch against the record button's last drawn frame.
        /// </summary>
        public bool InPauseButton(CanvasTouch[] touches)
        {
            var t = touches[0];
            return recordButton.Frame.Contains(t.CanvasLocation);
        }

        public override void TouchesBegan(CanvasTouch[] touches)
        {
            foreach (var t in touches)
            {
                activeTouches[t.Handle] = t;
            }

            // Nothing has been drawn yet, so there are no button or pause frames to test against;
            // the touches are still recorded so later gestures count correctly.
            if (_lastTimeGraph == null)
                return;

            recordButton.TouchesBegan(touches);

            // _pauseRect is the pause glyph drawn by Draw while paused, so tapping it resumes
            // recording.
            if (Paused && _pauseRect.Contains(touches[0].CanvasLocation))
            {
                //We were tapped while paused, unpause now
                Paused = !Paused;
            }
        }

        private bool _panning = false;
        private PointF _panStartPt;
        private double _panStartOffset = 0;
        /// <summary>
        /// Handles three gestures in priority order: a two-finger pan or pinch, a one-finger drag
        /// of the time bar nub, and, while paused, dragging the probe cursor through history.
        /// Returns whether the move was used.
        /// </summary>
        public override bool TouchesMoved(CanvasTouch[] touches)
        {
            var handled = false;
            if (touches.Length < 1)
                return handled;

            if (_lastTimeGraph == null)
                return handled;

            var t0 = touches[0];

            var onNub = false;
            // Converts the finger position to a time on the time bar and reports whether it landed
            // on the nub, which starts a one-finger pan.
            var dt = _lastTimeGraph.GetTimeBarTimeAtPoint(t0.CanvasLocation, out onNub);

            if (activeTouches.Count == 2)
            {
                //Pinch zoom
                var ts = activeTouches.Values.ToList();
                var a = ts[0].CanvasPreviousLocation;
                var b = ts[1].CanvasPreviousLocation;
                var a2 = ts[0].CanvasLocation;
                var b2 = ts[1].CanvasLocation;

                var dax = a2.X - a.X;
                var dbx = b2.X - b.X;

                // Both fingers moving the same horizontal way is read as a pan; any other motion
                // is read as a pinch.
                if (
                    (dax < 0 && dbx < 0) ||
                    (dax > 0 && dbx > 0)
                    )
                {
                    //Panning in the same direction, pan the time

                    Paused = true;

                    // The larger finger movement in pixels is turned into seconds through the
                    // graph's scale. Dragging right moves the view back in time, which is why the
                    // shift becomes negative.
                    var dt3 = Math.Max(Math.Abs(dax), Math.Abs(dbx)) / _lastTimeGraph.PixelsPerSec;
                    if (dax > 0)
                    {
                        dt3 *= -1;
                    }
                    _timeOffset += dt3;
                    // An offset of 0 is the present, so panning stops at the newest sample.
                    if (_timeOffset > 0)
                        _timeOffset = 0;
                }
                else
                {
                    var d = Dist(a, b);
                    var d2 = Dist(a2, b2);
                    // Zero distances are skipped so the ratio never divides by zero. Spreading the
                    // fingers from 100 to 200 pixels gives a scale of 2, which halves the duration
                    // and zooms in.
                    if (d > 0 && d2 > 0)
                    {
                        this.ScaleTime(d2 / d);
                    }
                }

                SetNeedsDisplay();

                handled = true;
            }
            else if (_panning || onNub)
            {
                //Start a new pan
                if (!_panning)
                {
                    // The drag is anchored at where the finger was before this move, so the first
                    // movement is not lost.
                    _panStartPt = t0.CanvasPreviousLocation;
                    _panStartOffset = _timeOffset;
                    _panning = true;
                }

                Paused = true;

                // The offset is set from the anchor's original offset plus the time difference
                // between the anchor and the finger, not summed step by step, so rounding does not
                // build up over a long drag.
                var dt0 = _lastTimeGraph.GetTimeBarTimeAtPoint(_panStartPt, out onNub);
                var ddt = dt - dt0;

                _timeOffset = _panStartOffset + ddt;

                SetNeedsDisplay();

                handled = true;
            }
            else if (Paused)
            {
                //Update probe
                var nowindex = this._times.NowIndex;
                // Converts the finger's X position into a history index for the cursor to read
                // values from.
                var histindex = _lastTimeGraph.GetHistoryAtX(t0.CanvasLocation.X);

                if (_cursor != null)
                {
                    _cursor.Update(this.GetTracks(), nowindex, histindex);
                }

                SetNeedsDisplay();
                handled = true;
            }

            return handled;
        }

        /// <summary>
        /// Non-positive scales are ignored. Any zoom turns off auto duration so Draw does not undo
        /// it.
        /// </summary>
        private void ScaleTime(double scale)
        {
            if (scale > 0)
            {
                DisplayDuration /= scale;
                AutoDecideDuration = false;
            }
        }

        private double Dist(PointF a, PointF b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Every touch end also counts as a tap on the value table, so lifting a finger over a row
        /// toggles that track. The first touch in the array is used, and the pan state ends here.
        /// </summary>
        public override void TouchesEnded(CanvasTouch[] touches)
        {
            foreach (var t in touches)
            {
                activeTouches.Remove(t.Handle);
            }

            this.ToggleActive(touches[0].CanvasLocation);
            SetNeedsDisplay();

            recordButton.TouchesEnded(touches);

            _panning = false;
        }

        #endregion event handlers

        /// <summary>
        /// The chart has already been positioned in its frame.
        /// </summary>
        public RectangleF GraphArea { get; private set; }
        
        #region drawing

        /// <summary>
        /// The chart has already been positioned in its frame.
        /// </summary>
        public override void Draw(IGraphics graphics)
        {
            // Each frame runs in this order: periodic cleanup, a snapshot of the tracks, the value
            // table at the bottom, the control strip, the auto duration, the time axis, the value
            // range, the traces and finally the cursor.
            var frame = this.Frame;

            var time = DateTime.UtcNow;
            if ((time - _lastCleanTime).TotalSeconds > 1)
            {
                //Don't call the cleanout over and over
                CleanoutDeletedElementTracks();
                _lastCleanTime = time;
            }

            ScopeTrack[] tracks;
            // The track list is copied under a 10 ms read-lock timeout; if a writer such as
            // ReadDump holds the lock, this frame is skipped instead of blocking the UI thread.
            if (!_tracksLock.TryEnterReadLock(TimeSpan.FromSeconds(0.01)))
                return;
            try
            {
                tracks = _tracks.ToArray();
            }
            finally
            {
                _tracksLock.ExitReadLock();
            }

            long t = CirSim.GetCurrentTimeMillis();

            var nowIndex = this._times.NowIndex;

            graphics.BeginEntity(_valuesEntity);
            graphics.SetFont(_valueFont);
            _textHeight = graphics.GetFontMetrics().Height;
            // Rows are 8 pixels taller than the text, with a minimum of 10.
            _valueHeight = Math.Max(_textHeight + 8, 10);
            //Rectangle dimensions - leaving room for the time values below
            float valuesHeight = 0;
            if (this.ShowValues)
            {
                // One extra row is reserved for the column headings.
                var totHeight = tracks.Length + 1;
                valuesHeight = totHeight * _valueHeight;
                _valsRect = new RectangleF(frame.Left, frame.Bottom - valuesHeight, frame.Width, valuesHeight);
                DrawValues(graphics, _valsRect, tracks);
            }

            // The graph takes what remains above the value table and the control panel strip.
            var graphRect = new RectangleF(frame.Left, frame.Top, frame.Width, frame.Height - valuesHeight - TimeGraph.ControlPanelHeight);
            this.GraphArea = graphRect;

            graphics.BeginEntity(_uiEntity);
            // The record button sits in the control strip directly under the graph.
            this.recordButton.Frame = new RectangleF(graphRect.Left + 2, graphRect.Bottom, 66, TimeGraph.ControlPanelHeight);
            recordButton.Checked = !Paused;
            recordButton.Draw(graphics);

            if (Paused)
            {
                graphics.SetColor(Colors.DarkGray);
                var c = RectangleEx.GetCenter(this.GraphArea);
                const float bw = 26.679998f, bh = 43.5f;
                const float bd = 8.7f;

                // The pause glyph's bounds are saved so TouchesBegan can detect a tap on it.
                _pauseRect = new RectangleF(c.X - bw / 2, c.Y - bh / 2, bw, bh);
                graphics.DrawLine(c.X - bw / 2 + bd / 2, c.Y - bh / 2, c.X - bw / 2 + bd / 2, c.Y + bh / 2, bd);
                graphics.DrawLine(c.X + bw / 2 - bd / 2, c.Y - bh / 2, c.X + bw / 2 - bd / 2, c.Y + bh / 2, bd);
            }

            if (this.AutoDecideDuration)
            {
                // An automatically chosen duration is kept for 2 s before it is recomputed, so the
                // axis does not jump every frame.
                if (_autoDecidedDuration && (t - _autoDecidedDurationMillis) > 2000)
                {
                    _autoDecidedDuration = false;
                }

                if (!_autoDecidedDuration)
                {
                    double? maxfreq = null;
                    // maxfreq ends as the largest positive frequency of the tracks.
                    foreach (ScopeTrack track in tracks)
                    {
                        if (track.Frequency > 0 && (maxfreq == null || track.Frequency > maxfreq))
                        {
                            maxfreq = track.Frequency;
                        }
                    }

                    if (maxfreq != null)
                    {
                        // The window is sized to show ten periods of the fastest track. For 50 Hz
                        // that gives 0.2 s; 1 Hz would give 10 s and is clamped to 5 s. With no
                        // positive frequency, the previous duration is kept.
                        var autoDur = (1.0 / maxfreq.Value) * 10;
                        if (autoDur < Scope.MinAutoDisplayDuration)
                        {
                            autoDur = Scope.MinAutoDisplayDuration;
                        }
                        else if (autoDur > Scope.MaxAutoDisplayDuration)
                        {
                            autoDur = Scope.MaxAutoDisplayDuration;
                        }
                        this.DisplayDuration = autoDur;
                        _autoDecidedDurationMillis = t;
                        _autoDecidedDuration = true;
                    }
                }
                
            }

            // While recording, the view is pinned to the present; a pan offset is kept only while
            // paused.
            if (!Paused)
            {
                _timeOffset = 0;
            }

            var graphWidth = graphRect.Width;
            var lastGraph = new TimeGraph(nowIndex, this._times, this._numRecords, this._recordTime,
                this.DisplayDuration, _timeOffset, 0, graphWidth);
            // The TimeGraph may adjust the requested offset, and the adjusted value is stored back
            // so later pans start from it.
            this._timeOffset = lastGraph.TimeOffset;
            _lastTimeGraph = lastGraph;

            double min = 0, max = 0;

            bool first;

            // The auto range is the union of all tracks' min and max. With no tracks it stays at
            // 0–0.
            if (AutoDecideValueRange)
            {
                first = true;
                foreach (ScopeTrack track in tracks)
                {
                    if (first)
                    {
                        min = track.MinValue;
                        max = track.MaxValue;
                        first = false;
                    }
                    else
                    {
                        min = System.Math.Min(min, track.MinValue);
                        max = System.Math.Max(max, track.MaxValue);
                    }
                }

                AutoValueMin = min;
                AutoValueMax = max;
            }
            else
            {
                min = ManualValueMin;
                max = ManualValueMax;
            }

            // A flat or inverted range would divide by zero when scaling values, so it is widened.
            // A constant 5 V trace gives 5 to 5.001.
            if (max <= min)
            {
                max = min + 0.001;
            }

            //
            //Draw the Scope graph here
            //
            graphics.BeginEntity(_graphEntity);
            var yGutter = (graphRect.Width > 480) ? 5f : 3f;

            //Compute the scope dims
            if (Stacked && tracks.Length > 0)
            {
                const float sp = 16;
                var ch = (graphRect.Height - sp * (tracks.Length - 1)) / tracks.Length;
                var top = frame.Top;

                var stackAmount = this.StackedAmount;

                foreach (ScopeTrack track in tracks)
                {
                    var grect = Blend(graphRect, new RectangleF(0, top, graphWidth, ch), stackAmount);

                    double vmin = track.MinValue, vmax = track.MaxValue;
                    if (!AutoDecideValueRange)
                    {
                        vmin = min;
                        vmax = max;
                    }

                    var vw = vmax - vmin;
                    var vd = max - min;
                    // In the unstacked layout this is the height the track's span would take on
                    // the shared scale; Blend moves it toward the band height ch as the stacking
                    // grows.
                    var vhh = (graphRect.Height / vd * vw);
                    var cff = Blend(vhh, ch, stackAmount);

                    var vwf = (grect.Height / cff * vw);

                    // The track's range is padded equally above and below, so its own span keeps
                    // the proportion chosen above. At full stacking cff equals ch and the gap is
                    // 0.
                    var gap = (vwf - vw) / 2;

                    track.ValueGraph.Setup(vmin - gap, vmax + gap, grect);

                    track.TimeGraph = lastGraph;

                    track.DrawTrack(graphics, yGutter, true);

                    // Stacking starts from frame.Top and steps down by band height plus spacing,
                    // the same geometry as StackedSeparation.
                    top += ch + sp;
                }
            }
            else
            {
                // All tracks share the range and area. Deactivated tracks are drawn first so
                // active ones paint over them, and only the first track drawn gets the true flag.
                var first2 = true;
                foreach (ScopeTrack track in tracks)
                {
                    track.TimeGraph = lastGraph;
                    track.ValueGraph.Setup(min, max, graphRect);

                    if (track.RetentionPolicy == ScopeTrackRetentionPolicy.Deactivated)
                    {
                        track.DrawTrack(graphics, yGutter, first2);
                        first2 = false;
                    }
                }

                foreach (ScopeTrack track in tracks)
                {
                    if (track.RetentionPolicy != ScopeTrackRetentionPolicy.Deactivated)
                    {
                        track.DrawTrack(graphics, yGutter, first2);
                        first2 = false;
                    }
                }
            }

            graphics.BeginEntity(_timeEntity);

            lastGraph.Draw(graphics, graphRect.Bottom);

            graphics.BeginEntity(_cursorEntity);

            // The cursor is created on first draw; HasCursor is false until then.
            if (_cursor == null)
            {
                //Default cursor for now
                _cursor = new ScopeCursor();
            }

            if (_cursor != null)
            {
                // While recording, the cursor follows the newest sample (history 0); while paused,
                // TouchesMoved sets its position.
                if (!Paused)
                {
                    _cursor.Update(this.GetTracks(), nowIndex, 0);
                }

                _cursor.Draw(graphics, graphRect, lastGraph, Paused);
            }
        }

        /**
         * Values
         *  Name RMS P-P Freq
         *  ---- --- --- -------
         *  
         * */
        private RectangleF _valsRect;
        private TimeGraph _lastTimeGraph;
        private RectangleF _pauseRect;
        private double _timeOffset;
        private int _numRecords;
        private double _recordTime;

        private const float ValueLabelWidth = 64;

        /// <summary>
        /// Lays out a header row and one row per track. The name column is at least 64 pixels wide
        /// and grows to fit the widest expression label plus 8.
        /// </summary>
        private void DrawValues(IGraphics g, RectangleF frame, ScopeTrack[] tracks)
        {
            const float headerw = 12;
            var top = frame.Top;

            g.SetFont(_valueFont);
            var lh = g.GetFontMetrics();

            float numw = ValueLabelWidth;

            if (tracks.Length > 0)
            {
                foreach (var item in tracks)
                {
                    var labwid = lh.StringWidth(item.Expression.ToString());
                    numw = Math.Max(numw, labwid + 8);
                }

                var fra = new RectangleF(frame.Left + headerw + 8, top, frame.Width, _valueHeight);

                this.DrawValuesHeadings(g, fra, numw);

                top += _valueHeight;

                foreach (var item in tracks)
                {
                    var valFra = new RectangleF(fra.X, top, frame.Width, _valueHeight);
                    this.DrawValuesForTrack(g, valFra, numw, item);
                    top += _valueHeight;
                }

            }
            else
            {
                // With no tracks, a hint takes the place of the table.
                g.SetColor(Colors.White);
                GraphicsEx.DrawString(g, "Add tracks by tapping signals in the meter", frame, _valueFont, LineBreakMode.Clip, TextAlignment.Center);
            }
        }

        /// <summary>
        /// Ignores sizes of 1 or less and sizes equal to the current one; a new font is used from
        /// the next Draw.
        /// </summary>
        public int ValueFontSize
        {
            get {
                return _valueFont.Size;
            }
            set {
                if (value != _valueFont.Size && value > 1)
                {
                    this._valueFont = Font.SystemFontOfSize(value);
                }
            }
        }

        /**
         * Values
         *  Name RMS P-P Freq
         *  ---- --- --- -------
         *  
         * */

        private void DrawValuesHeadings(IGraphics g, RectangleF frame, float numberWidth)
        {
            g.SetColor(Colors.Gray);
            // Wider tables get more columns: over 480 pixels adds Val, Min, Max and Avg, 320–480
            // adds only Val, and narrower tables show just RMS, P-P and Freq. DrawValuesForTrack
            // uses the same rule so values line up under their headings.
            int numColumns = (frame.Width > 480) ? 4 : ((frame.Width > 320) ? 1 : 0);

            var namew = frame.Width - numberWidth;
            // Column width is the space after the name column split evenly. A 600-pixel row with a
            // 64-pixel name column gives 536 / 7 ≈ 76.6.
            var colw = namew / (3 + numColumns);

            var left = frame.Left + numberWidth;

            var top = frame.Top + (_valueHeight - _textHeight) / 2;

            g.DrawString("RMS", left, top);
            g.DrawString("P-P", left + colw, top);
            g.DrawString("Freq", left + 2 * colw, top);

            if (numColumns >= 1)
            {
                g.DrawString("Val", left + 3 * colw, top);
            }

            if (numColumns >= 2)
            {
                g.DrawString("Min", left + 4 * colw, top);
            }

            if (numColumns >= 3)
            {
                g.DrawString("Max", left + 5 * colw, top);
            }

            if (numColumns >= 4)
            {
                g.DrawString("Avg", left + 6 * colw, top);
            }
        }

        private void DrawValuesForTrack(IGraphics g, RectangleF frame, float numberWidth, ScopeTrack track)
        {
            const int dp = 2;

            // Deactivated tracks are listed in light gray; others use their trace color.
            var str = track.Expression.Title;

            if (track.RetentionPolicy == ScopeTrackRetentionPolicy.Deactivated)
            {
                g.SetColor(Colors.LightGray);
            }
            else
            {
                g.SetColor(track.Color);
            }

            // A 12-pixel circle sits left of the name. It is filled only for permanent tracks, so
            // an auto-added or deactivated track shows a hollow ring.
            var px = new RectangleF(frame.Left - 18, frame.Top + (_valueHeight - 12) / 2, 12, 12);
            GraphicsEx.DrawOval(g, px, 1);
            if (track.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent)
            {
                var py = px;
                py.Inflate(-2, -2);
                GraphicsEx.FillOval(g, py);
            }

            float top = frame.Top;

            //nudge them down a tad
            top += (_valueHeight - _textHeight) / 2;

            g.DrawString(str, frame.Left, top);

            //Top line of values are the RMS value and RMS freq
            var rms = Evaluator.PrintString(track.Rms, dp, true);
            var frq = Evaluator.PrintString(track.Frequency, dp, true) + "Hz";
            // P-P is the span between the track's max and min values.
            var ampl = Evaluator.PrintString(track.MaxValue - track.MinValue, dp, true);

            var numColumns = (frame.Width > 480) ? 4 : ((frame.Width > 320) ? 1 : 0);

            var namew = frame.Width - numberWidth;
            var colw = namew / (3 + numColumns);

            var left = frame.Left + numberWidth;
            g.DrawString(rms, left, top);
            g.DrawString(ampl, left + colw, top);
            g.DrawString(frq, left + 2 * colw, top);

            if (numColumns >= 1)
            {
                var valstring = Evaluator.PrintString(track.Value, dp, true);
                g.DrawString(valstring, left + 3 * colw, top);
            }
            if (numColumns >= 2)
            {
                var val = Evaluator.PrintString(track.MinValue, dp, true);
                g.DrawString(val, left + 4 * colw, top);
            }
            if (numColumns >= 3)
            {
                var val = Evaluator.PrintString(track.MaxValue, dp, true);
                g.DrawString(val, left + 5 * colw, top);
            }
            if (numColumns >= 4)
            {
                var val = Evaluator.PrintString(track.Average, dp, true);
                g.DrawString(val, left + 6 * colw, top);
            }
        }

        /// <summary>
        /// Linear interpolation: an alpha of 0 gives f, 1 gives t, and 0.5 gives the midpoint.
        /// </summary>
        private static float Blend(float f, float t, double alpha)
        {
            return (float)((1.0 - alpha) * f + alpha * t);
        }

        private static double Blend(double f, double t, double alpha)
        {
            return (1.0 - alpha) * f + alpha * t;
        }

        private static RectangleF Blend(RectangleF f, RectangleF t, double alpha)
        {
            return new RectangleF(
                Blend(f.Left, t.Left, alpha),
                Blend(f.Top, t.Top, alpha),
                Blend(f.Width, t.Width, alpha),
                Blend(f.Height, t.Height, alpha)
                );
        }
        #endregion drawing

        /// <summary>
        /// Runs at the beginning of the Circuit iteration, i.e. equivalent to cir.NewIteration()
        /// </summary>
        public void StartIteration(CirSim circuit)
        {
            if (NumSamples < 1)
            {
                return;
            }

            if (Paused)
            {
                return;
            }

            var nowRecordTime = _times.Hist(0);

            //What's the time resolution we should use here?
            double duration = DisplayDuration / NumSamples;
            // The interval is the display duration per slot, but never shorter than the simulation
            // step. DisplayDuration 5 s over 100 slots gives 0.05 s; with a 0.1 s step it becomes
            // 0.1 s.
            duration = Math.Max(duration, circuit.SimTimeStep);

            double recordDuration = duration;

            var now = circuit.SimTime;

            // A new record starts when the interval has elapsed or when simulation time went
            // backwards, which means the simulation was restarted.
            var startNew = (now - nowRecordTime) >= recordDuration || now < nowRecordTime;

            // This index is captured before the new time is added, and that value is what each
            // track receives.
            var nowIndex = this._times.NowIndex;

            if (startNew)
            {
                // After a restart the record count and the covered time are reset, so the time
                // axis and CSV export only span the new run.
                if (now < nowRecordTime)
                {
                    //Clear!
                    this._numRecords = 0;
                    this._recordTime = 0;
                }
                else
                {
                    this._numRecords++;
                    this._recordTime += now - nowRecordTime;
                }

                _times.Add(now);
            }

            var numSamples = this.NumSamples;

            try
            {
                // Be sure nothing is holding the lock for writing while the circuit is running
                _tracksLock.EnterReadLock();

                foreach (ScopeTrack track in _tracks)
                {
                    track.Sample(now, nowIndex, numSamples, startNew);
                }
            }
            finally
            {
                _tracksLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Drops every auto-added track and keeps permanent and deactivated ones.
        /// </summary>
        public void CleanoutAutoAddedTracks()
        {
            //Start the write lock
            try
            {
                _tracksLock.EnterWriteLock();

                _tracks = _tracks
                    .Where(t => t.RetentionPolicy != ScopeTrackRetentionPolicy.AutoAdded)
                    .ToList();
            }
            finally
            {
                _tracksLock.ExitWriteLock();
                OnPropertyChanged("Tracks");
            }
        }

        /// <summary>
        /// Replaces the previous selection's auto-added tracks with one auto-added track for each
        /// scopeable info line of the element, skipping values already plotted and stopping once
        /// the scope is full.
        /// </summary>
        public void SetSelectedElementTracks(CircuitElm elm)
        {
            if (elm == null)
            {
                return;
            }

            //When in clear mode and scope is blank we will stack waves
            if (this.NumTracks == 0)
            {
                this.Stacked = true; // Alwyas stack the first time
            }

            string[] editInfo = new string[100];

            // getInfo fills the array from the start, and the loop below treats the first null as
            // the end of the list.
            elm.getInfo(editInfo);
            this.CleanoutAutoAddedTracks();
            for (int i = 0; i != editInfo.Length; i++)
            {
                if (editInfo[i] == null)
                {
                    break;
                }
                if (elm.CanScope(i))
                {
                    if (this.NumTracks < this.MaxTracks)
                    {
                        // Reusing an existing track avoids a duplicate when a value is already
                        // plotted, for example permanently.
                        var track = GetTrack(elm, i);
                        if (track == null)
                        {
                            track = AddTrack(elm, i, ScopeTrackRetentionPolicy.AutoAdded);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one CSV row per recorded sample, oldest first, with time measured from the oldest
        /// row and one quoted heading per track.
        /// </summary>
        public void WriteCsv(System.IO.TextWriter output, string fieldDelimiter)
        {
            var oldpaused = this.Paused;
            try
            {
                var useCulture = System.Globalization.CultureInfo.InvariantCulture;
                // Pausing stops StartIteration from adding samples while rows are written, so
                // history indices stay aligned; the previous state is restored in finally.
                this.Paused = true;
                var tracks = this.GetTracks();
                // The row count is limited by both the records made and the buffer capacity, minus
                // 4. With 100 records and a larger capacity it starts at history 96 and writes 97
                // rows.
                var numHist = Math.Min(this._numRecords, TrackValues.Capacity) - 4;

                //Write heading
                output.Write("\"Time\"");
                foreach (var track in tracks)
                {
                    output.Write(fieldDelimiter);
                    output.Write("\"");
                    output.Write(track.Expression.Title);
                    output.Write("\"");
                }
                output.WriteLine();

                var t0 = this._times.Hist(numHist);

                for (int i = numHist; i >= 0; i--)
                {
                    // Invariant culture keeps "." as the decimal mark, so the chosen field
                    // delimiter cannot clash with locale decimal commas.
                    output.Write((this._times.Hist(i) - t0).ToString(useCulture));
                    foreach (var track in tracks)
                    {
                        output.Write(fieldDelimiter);
                        output.Write(track.Values.Hist(i).ToString(useCulture));
                    }
                    output.WriteLine();
                }
            }
            finally
            {
                this.Paused = oldpaused;
            }
        }
    }
}
