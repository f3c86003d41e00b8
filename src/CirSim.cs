/*
 * Keeps a circuit as an ordered list of elements, analyzes it into a modified nodal analysis
 * matrix and advances it in time steps; it also carries the editing model: hit testing, selection,
 * moving with automatic rewiring, clipboard, undo through a repository, saving as dump text, and
 * drawing the canvas. Edits change elmList under _listLock and call SetNeedsAnalysis. The next
 * Update runs AnalyzeCircuit, which numbers the nodes, has each element stamp the matrix, reduces
 * it and factors it when linear. RunCircuit then solves it repeatedly and hands node voltages and
 * source currents back to the elements. Editing is bracketed by BeginEdit and EndEdit, which
 * snapshot DumpCircuit text so CancelEdit can reload it and the repository can store the states
 * before and after. Errors found while analyzing or running stop the simulation until the next
 * analysis, and the Error event for them is raised only after the lock is released.
 */
using Circuit.Elements;
using CrossGraphics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Circuit
{
    /// <summary>
    /// Implements IEditable so the circuit-wide settings appear as EditInfo entries keyed by
    /// ValueIndex, and INotifyPropertyChanged, which is raised for IsStopped and HasError.
    /// </summary>
    public class CirSim : IEditable, INotifyPropertyChanged
    {
        private const double pi = System.Math.PI;
        /// <summary>
        /// Scope limit checked by InternalAddScope and by the 'o' branch of ReadDump; with a value
        /// of 1, a second scope is refused.
        /// </summary>
        private const int MaxScopes = 1;

        public const string MuString = "u";
        public const string OhmString = "Ω";

        // Simulation frequency Defaults and limits
        public const double DefaultSimBandwidth = 4096; // 4kHz
        public const double DefaultSimTimeStep = 0.000244140625; //1/4096
        /// <summary>
        /// Floor for the SimBandwidth setter and the starting value for AutoSetBandwidth's maximum.
        /// </summary>
        public const double MinSimBandwidth = 256;
        /// <summary>
        /// Ceiling for SimBandwidth, applied both before and after rounding up to a power of two.
        /// </summary>
        public const double MaxSimBandwidth = 2.81474976710656E+14; // 256 TeraHz
        public const double MinSimTimeStep = 3.552713678800501E-15; // 1 / MaxSimBandwidth
        /// <summary>
        /// Largest time step: ReadOptions clamps to it and the real-time throttle stops doubling at
        /// it; its reciprocal equals MinSimBandwidth.
        /// </summary>
        public const double MaxSimTimeStep = 0.00390625;

        // Element Size Defaults and limits 
        public const int MinCanvasSize = 128;
        /// <summary>
        /// Static and writable, so a change affects every simulator; SetCanvasSize caps sizes at it
        /// and the Width and Height edit fields use it as their maximum.
        /// </summary>
        public static int MaxCanvasSize = 8192;

        // Hint types
        const int HINT_LC = 1;
        const int HINT_RC = 2;
        const int HINT_3DB_C = 3;
        const int HINT_TWINT = 4;
        const int HINT_3DB_L = 5;

        const int resct = 6;

        // Row types of the circuit matrix
        const int ROW_NORMAL = 0;
        /// <summary>
        /// Classification of each unknown during simplification in AnalyzeCircuit: ROW_CONST
        /// unknowns have a fixed value moved to the right side, ROW_EQUAL unknowns share the column
        /// of RowInfo.nodeEq, ROW_NORMAL unknowns keep their own column.
        /// </summary>
        const int ROW_CONST = 1;
        const int ROW_EQUAL = 2;

        /// <summary>
        /// Hint kind from an 'h' dump line, -1 when none; DumpCircuit writes the line back only
        /// when it is not -1, and getHint picks a formula from it.
        /// </summary>
        private int hintType = -1;
        /// <summary>
        /// Element indexes into elmList, resolved by getElm; they are list positions, so reordering
        /// or deleting elements changes what they point at.
        /// </summary>
        private int hintItem1;
        private int hintItem2;
        
        /// <summary>
        /// Guards elmList and _scopeList. The parameterless constructor gives the no-recursion
        /// policy, so code already holding the write lock must use the private helpers
        /// (InternalAddElement, DeleteAutoRouted and so on) and never a public member that enters
        /// the lock again, which would throw LockRecursionException.
        /// </summary>
        private ReaderWriterLockSlim _listLock = new ReaderWriterLockSlim();
        private Random random;

        /// <summary>
        /// Order matters: a position is the element's identity in dumps, hint items and
        /// GetElementAtIndex.
        /// </summary>
        private List<CircuitElm> elmList;
        /// <summary>
        /// Rebuilt as a new list by AnalyzeCircuit. Index 0 is ground; each node records its
        /// position and the element posts or internal node numbers linked to it.
        /// </summary>
        private List<CircuitNode> nodeList;
        /// <summary>
        /// Indexed by the voltage source number handed out with setVoltageSource in AnalyzeCircuit;
        /// RunCircuit passes each solved source current back through it.
        /// </summary>
        private CircuitElm[] voltageSources;

        /// <summary>
        /// Largest absolute element current seen since the last analysis; null until RunCircuit
        /// finishes once after AnalyzeCircuit clears it.
        /// </summary>
        private double? _maxCurrentSinceAnalysis;

        /// <summary>
        /// Row-major n×n array. After analysis it holds the reduced matrix of size
        /// circuitMatrixSize; lu_factor overwrites it in place with the LU factors.
        /// </summary>
        private double[] _circuitMatrix;
        /// <summary>
        /// Right side vector; lu_solve overwrites it with the solution, which is read back through
        /// RowInfo.mapCol.
        /// </summary>
        private double[] _circuitRightSide;
        /// <summary>
        /// Right side as stamped at analysis time; copied over _circuitRightSide before every
        /// subiteration so doStep adds its time-varying parts to the analyzed base.
        /// </summary>
        private double[] _origRightSide;
        /// <summary>
        /// Matrix as stamped and reduced at analysis time; restored before each subiteration only
        /// when the circuit is nonlinear, since a linear matrix is factored once and reused.
        /// </summary>
        private double[] _origMatrix;
        /// <summary>
        /// One entry per unknown of the full, unreduced system: every node except ground, then
        /// every voltage source. Stamping flags (lsChanges, rsChanges) and reduction results (type,
        /// value, mapRow, mapCol, nodeEq) live here.
        /// </summary>
        private RowInfo[] circuitRowInfo;
        /// <summary>
        /// Pivot row chosen for each column by lu_factor and replayed by lu_solve.
        /// </summary>
        private int[] _circuitPermute;
        private bool circuitNonLinear;
        /// <summary>
        /// Size after simplification; used as the array stride once circuitNeedsMap is true.
        /// </summary>
        private int circuitMatrixSize;
        /// <summary>
        /// Size before simplification, equal to the length of circuitRowInfo; RunCircuit loops over
        /// it to hand out every unknown's value.
        /// </summary>
        private int circuitMatrixFullSize;
        /// <summary>
        /// False while elements stamp during analysis, so stamp indexes address the full matrix
        /// directly; true afterwards, so stamps made in doStep are routed through mapRow and mapCol
        /// into the reduced matrix.
        /// </summary>
        private bool circuitNeedsMap;

        private ICircuitRepository _repo;
        /// <summary>
        /// Set by FinalStop; suppresses every event raised here and makes RunCircuit return at its
        /// next iteration.
        /// </summary>
        private bool _finalStopped;

        /// <summary>
        /// Static, so cut, copy and paste share one clipboard across all simulator instances. Holds
        /// element dump lines separated by newlines.
        /// </summary>
        private static string _clipboard = "";
        /// <summary>
        /// Element constructors indexed by the type id each element reports; ReadElm and ReadDump
        /// look up the first token of a dump line here.
        /// </summary>
        private static CircuitElmCtor[] dumpTypes;

        /// <summary>
        /// Loaded on the first draw that wants a texture and reused afterwards.
        /// </summary>
        private IImage _backImage;
        /// <summary>
        /// Wall-clock milliseconds of the previous Draw, used for TimeElapsedSinceDotsUpdated.
        /// </summary>
        private long _lastDotsUpdatedTime;
        /// <summary>
        /// Set whenever scopes or their tracks change; Draw then recomputes element highlight
        /// colours before drawing.
        /// </summary>
        private bool _needsScopeHighlights;
        private Scope _activeScope;

        /// <summary>
        /// Error captured by ReportError and raised later by InvokePendingErrorEvent, so handlers
        /// never run while _listLock is held.
        /// </summary>
        private ErrorEventArgs _pendingErrorEvent;

        /// <summary>
        /// Wall-clock milliseconds at the start of the current RunCircuit; both iteration choosers
        /// measure lag from it.
        /// </summary>
        private long _startMillis;
        /// <summary>
        /// Wall-clock milliseconds at the end of the previous RunCircuit, or 0 when that run ended
        /// early or the simulation was stopped, in which case the next run does not update _bsTime.
        /// </summary>
        private long _startBsMillis;
        /// <summary>
        /// Number of consecutive real-time runs that could not keep up; two in a row double the
        /// time step.
        /// </summary>
        private int _overwhelmedCount;
        /// <summary>
        /// Smoothed seconds spent between RunCircuit calls; added to the lag so a run simulates
        /// ahead through the gap before the next call.
        /// </summary>
        private double _bsTime = 0.1;

        /// <summary>
        /// Routes that keep a point-dragged element connected; built by MovePointTo, reused by
        /// ContinueMovePointTo, cleared by EndEdit and CancelEdit.
        /// </summary>
        private List<PostKeepConnected> _postsKeepConnected;
        /// <summary>
        /// Count of MoveSelected calls since BeginEdit; the first call of an edit gathers the
        /// connections to keep.
        /// </summary>
        private int _moveNumber;
        /// <summary>
        /// Running offset applied by MoveSelected during the current edit.
        /// </summary>
        private int _moveDx;
        private int _moveDy;
        /// <summary>
        /// Connections of each post of the moving selection, keyed by post, gathered on the first
        /// move of an edit.
        /// </summary>
        private Dictionary<PostRef, Connections> _selKeepConnected;
        /// <summary>
        /// Routes rebuilt after every step of a selection move to reconnect the moved posts.
        /// </summary>
        private List<AutoRoute> _selKeepConnectedAutoRoutes;

        /// <summary>
        /// Points drawn as small blue dots in Draw; AddTestNode appends and ClearTestNodes empties
        /// the list.
        /// </summary>
        private List<CircuitPoint> _testNodes = new List<CircuitPoint>();

        /// <summary>
        /// Circuit text taken by BeginEdit; CancelEdit reloads it and EndEdit hands it to the
        /// repository as the state before the edit.
        /// </summary>
        private string _beginEditDump = "";
        private string _editTitle = "";

        /// <summary>
        /// Raised by OnScopeListChanged after scopes are added, removed or replaced, never while
        /// _listLock is held.
        /// </summary>
        public event EventHandler ScopeListChanged;

        #region ValueChanged Events

        /// <summary>
        /// ShowDots, ShowElectronFlow, ShowVoltage, ShowPower, ShowValues, IsEuroResistor and
        /// ShouldKeepConnected are saved as bits of the flag number on the dump's '$' line; the
        /// other flags in this group are not saved.
        /// </summary>
        public bool ShowDots { get; set; }

        public bool ShowHighlight { get; set; }

        public bool ShowElectronFlow { get; set; }

        public bool ShowVoltage { get; set; }

        public bool ShowPower { get; set; }

        public bool ShowValues { get; set; }

        public bool ShowErrors { get; set; }

        public bool ShowGrid { get; set; }

        public bool ShowWireBackground { get; set; }

        public bool ShowBackgroundImage { get; set; }

        public bool IsEuroResistor { get; set; }

        public bool IsConventional { get; set; }

        public bool ShouldKeepConnected { get; set; }

        /// <summary>
        /// Slider value that scales power colouring: Draw sets CircuitElm.powerMult to exp(value /
        /// 4.762 - 7), so the default 50 gives exp(3.5), about 33.
        /// </summary>
        public int PowerBarValue { get; set; }

        // the user can request automatic setting of the bandwidth and the time step.
        // this should always be true unless the user manually sets them.
        public bool ShouldAutoSetBandwidth { get; set; }

        #region Time Events

        // simulation time, in seconds
        public double SimTime { get; private set; }

        /// <summary>
        /// Seconds advanced per iteration. Set by SetDefaults, the SimBandwidth setter, ReadOptions
        /// (clamped to MinSimTimeStep..MaxSimTimeStep) and the real-time throttle, which can double
        /// it.
        /// </summary>
        public double SimTimeStep { get; private set; }

        /// <summary>
        /// Chooses between AdjustTimingToKeepInRealTime and ChooseNumIterations in RunCircuit;
        /// saved as the last field of the '$' line.
        /// </summary>
        public bool KeepInRealTime { get; set; }

        #endregion

        /// <summary>
        /// Wall-clock milliseconds that SimTime zero corresponds to; set on the first running
        /// Update and kept in step with the clock while stopped.
        /// </summary>
        public long WallTimeEpoch 
        {
            get
            {
                return _wallTimeEpoch;
            }
        }

        #region Theme Events

        /// <summary>
        /// Pixel spacing of the grid. The setter derives the mask and rounding offset used by
        /// SnapGrid; the mask only yields multiples of the grid when the size is a power of two.
        /// </summary>
        public int GridSize 
        {
            get
            {
                return _gridSize;
            }
            set
            {
                _gridSize = value;
                
                // For 32: gridMask = ~31 clears the low five bits and gridRound = 15, so
                // SnapGrid(47) = (47 + 15) & ~31 = 32 and SnapGrid(49) = 64 & ~31 = 64.
                gridMask = ~(_gridSize - 1);
                gridRound = _gridSize / 2 - 1;
            }
        }

        /// <summary>
        /// Raised on every assignment to Theme, even when the new theme has the same name as the
        /// old one.
        /// </summary>
        public event Action ThemeChanged;
        /// <summary>
        /// Raised by SetEditValue when the repository name actually changes.
        /// </summary>
        public event Action NameChanged;

        private Theme _theme;

        public Theme Theme
        {
            get
            {
                return _theme;
            }
            set
            {
                _theme = value;
                var h = ThemeChanged;
                if (h != null)
                {
                    h();
                }
            }
        }

        /// <summary>
        /// Raised by SetCanvasSize only when the size really changes.
        /// </summary>
        public event Action OnCanvasSizeChanged;

        #endregion
        #endregion

        /// <summary>
        /// Canvas size, a multiple of GridSize when set through SetCanvasSize; SetDefaults starts
        /// it at 1024×1024.
        /// </summary>
        public Size CanvasSizeInPixels { get; private set; }

        /// <summary>
        /// Union of all element bounding boxes grown by two grid cells on each side, computed in
        /// AnalyzeCircuit; SetCanvasSize does not shrink the canvas below it.
        /// </summary>
        public Rectangle CircuitBoundingBox { get; private set; }

        /// <summary>
        /// Returns the live node list without taking the lock. AnalyzeCircuit assigns a new list,
        /// so a caller holding this reference keeps the previous analysis's nodes.
        /// </summary>
        public List<CircuitNode> UnsafeNodeList
        {
            get
            {
                return nodeList;
            }
        }

        /// <summary>
        /// 0 until a run has completed since the last analysis.
        /// </summary>
        public double MaxCurrent
        {
            get
            {
                if (!_maxCurrentSinceAnalysis.HasValue)
                    return 0;
                return _maxCurrentSinceAnalysis.Value;
            }
        }

        public CircuitElm plotXElm { get; set; }

        public CircuitElm plotYElm { get; set; }

        /// <summary>
        /// Random.Next never returns a negative value, so the result lies in 0..x-1; x must be
        /// positive, and x = 0 throws DivideByZeroException.
        /// </summary>
        public int getrand(int x)
        {
            int q = random.Next();
            if (q < 0)
                q = -q;
            return q % x;
        }

        /// <summary>
        /// Builds a throwaway element with a null simulator only to read its type id, then records
        /// the constructor under that id. Id 0 is logged and ignored; a second constructor claiming
        /// a taken id is logged and the first is kept. Ids must be below 300, the size of
        /// dumpTypes.
        /// </summary>
        private static void RegElementType(CircuitElmCtor elmType)
        {
            CircuitElm elm = ConstructElement(elmType);
            int t = elm.GetTypeId();
            if (t == 0)
            {
                Log.WriteLine("No dump type: " + elm.GetType());
                return;
            }
            if (dumpTypes[t] == null)
            {
                dumpTypes[t] = elmType;
                return;
            }
            Log.WriteLine("Dupe dump type: " + t + ": " + elm.GetType() + " and " + dumpTypes[t]);
        }

        /// <summary>
        /// Registers one constructor per element type; the order only matters when two types report
        /// the same id, where the earlier entry wins.
        /// </summary>
        static CirSim()
        {
            var ctors = new CircuitElmCtor[]
            {
                (sim, x0, y0, x1, y1, f, st) => new AccelerometerElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new AdcElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new AnalogSwitch2Elm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new AnalogSwitchElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new AndGateElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new AntennaElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new BcdToSevenSegElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new BuzzerElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new CapacitorElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new CounterElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new CurrentElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new DacElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new DCMotorElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new DFlipFlopElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new DiodeElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new GroundElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new IC7400Elm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new IC78xxElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new InductorElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new InverterElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new JfetElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new JKFlipFlopElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new LampElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new LedElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new MicrophoneElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new MosfetElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new NandGateElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new NorGateElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new OpAmpElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new OrGateElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new PotElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new ProbeElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new RailElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new RelayElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new ResistorElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new ScrElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new SevenSegElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new SpeakerElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new SweepElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new Switch2Elm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new SwitchElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new TextElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new TimerElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new TransformerElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new TransistorElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new TransLineElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new TriodeElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new VoltageElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new WireElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new XorGateElm(sim, x0, y0, x1, y1, f, st),
                (sim, x0, y0, x1, y1, f, st) => new ZenerElm(sim, x0, y0, x1, y1, f, st),
            };

            // Must be larger than every type id; in a dump, a tag token's id is its character code
            // and a numeric token's id its parsed value.
            dumpTypes = new CircuitElmCtor[300];
            foreach (var ctor in ctors)
                RegElementType(ctor);
        }

        /// <summary>
        /// _needsAnalysis starts true so the first Update analyzes. SetDefaults runs last; its
        /// GridSize assignment is what initializes the SnapGrid mask and rounding.
        /// </summary>
        public CirSim(ICircuitRepository repo)
        {
            random = new Random();
            _repo = repo;

            Theme = new WhiteTheme();
            ShowBackgroundImage = true;
            elmList = new List<CircuitElm>();
            nodeList = new List<CircuitNode>();
            _scopeList = new List<Scope>();
            _needsAnalysis = true;
            SetDefaults();        
        }

        /// <summary>
        /// Init the simulator with default settings
        /// </summary>
        private void SetDefaults() 
        {
            // Also run by ReadDump before loading a whole circuit, so settings missing from a dump
            // fall back to these values. ShowElectronFlow, ShowBackgroundImage and Theme are left
            // as they were.
            hintType = -1;
            SimTimeStep = CirSim.DefaultSimTimeStep;
            KeepInRealTime = false;
            ShouldAutoSetBandwidth = true;
            IsConventional = true;
            ShowGrid = true;
            ShowDots = true;
            ShowHighlight = true;
            ShowPower = false;
            ShowVoltage = true;
            ShowValues = true;
            ShowErrors = true;
            ShowWireBackground = true;

            IsEuroResistor = false;
            ShouldKeepConnected = true;
            GridSize = 32;
            PowerBarValue = 50;
            // voltageRange is static on CircuitElm, so this and ReadOptions change it for every
            // simulator.
            CircuitElm.voltageRange = 5;
            CanvasSizeInPixels = new Size(1024, 1024);

        }

        /// <summary>
        /// Marks the simulator finished, which silences events and ends RunCircuit, then calls
        /// delete on every element; the elements stay in elmList.
        /// </summary>
        public void FinalStop()
        {
            _finalStopped = true;
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                    elm.delete();
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }
        
        public Action<double[]> GetCurrentAccel { get; set; }

        public Func<int, AudioPlayer> NewAudioPlayer { get; set; }

        public Func<int, IAudioRecorder> NewAudioRecorder { get; set; }

        /// <summary>
        /// Public entry for adding one element; it takes the write lock, so it must not be called
        /// by code already holding it.
        /// </summary>
        public void AddElement(CircuitElm element)
        {
            _listLock.EnterWriteLock();
            try
            {
                InternalAddElement(element);
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Caller must hold the write lock. Both end points are snapped to the grid before the
        /// circuit is flagged for analysis.
        /// </summary>
        private void InternalAddElement(CircuitElm element)
        {
            elmList.Add(element);

            element.SetPoints(
                SnapGrid(element.x), 
                SnapGrid(element.y), 
                SnapGrid(element.x2), 
                SnapGrid(element.y2));

            SetNeedsAnalysis();
        }
        
        /// <summary>
        /// Count taken under the read lock; it may be stale as soon as the lock is released.
        /// </summary>
        public int NumElements
        {
            get
            {
                _listLock.EnterReadLock();
                try
                {
                    return elmList.Count;
                }
                finally
                {
                    _listLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Reference comparison over the list; -1 for null or an element not in the circuit.
        /// </summary>
        public int GetElementIndex(CircuitElm elm)
        {
            if (elm == null)
                return -1;

            _listLock.EnterReadLock();
            try
            {
                for (int i = 0; i < elmList.Count; ++i)
                    if (elmList[i] == elm)
                        return i;

                return -1;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Null for any index outside 0..Count-1 instead of throwing.
        /// </summary>
        public CircuitElm GetElementAtIndex(int index)
        {
            if (index < 0)
                return null;

            _listLock.EnterReadLock();
            try
            {
                if (index < elmList.Count)
                    return elmList[index];

                return null;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        public int NumSelectedElements
        {
            get
            {
                _listLock.EnterReadLock();
                try
                {
                    int sum = 0;
                    foreach (CircuitElm elm in elmList)
                        sum += elm.Selected ? 1 : 0;
                    return sum;
                }
                finally
                {
                    _listLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Returns a new list in circuit order; later changes to the circuit list do not affect it.
        /// </summary>
        public List<CircuitElm> GetSelectedElements()
        {
            _listLock.EnterReadLock();
            try
            {
                List<CircuitElm> elms = new List<CircuitElm>();
                foreach (CircuitElm elm in elmList)
                    if (elm.Selected)
                    {
                        elms.Add(elm);
                    }
                return elms;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Shallow copy of the element list, so callers can enumerate it after the lock is released
        /// even if the circuit is edited meanwhile.
        /// </summary>
        public List<CircuitElm> GetAllElements()
        {
            _listLock.EnterReadLock();
            try
            {
                return new List<CircuitElm>(elmList);
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Identity object passed to BeginEntity for the background.
        /// </summary>
        object _background = new object();

        /// <summary>
        /// whether we need to analyse the circuit -- set to true whenever circuit is changed  
        /// </summary>
        private bool _needsAnalysis;
        
        // timing related 
        private long _wallTimeEpoch;

        /// <summary>
        /// Smoothed wall-clock seconds per iteration, measured by RunCircuit; 0 until a long enough
        /// run has been timed.
        /// </summary>
        private double _lastWallTimeStep;

        private int _gridSize;

        private int gridMask;

        private int gridRound;

        /// <summary>
        /// Paints the texture or colour fill when asked, then, with ShowGrid on, light lines every
        /// grid cell, thicker lines every eight cells and a dark border one cell in from the canvas
        /// edge. With GridSize 32 on a 1024-pixel canvas the border lies at 32 and 992 and light
        /// vertical lines run from 64 to 960.
        /// </summary>
        public void DrawBackground(IGraphics g, bool fillBackground = true)
        {
            g.BeginEntity(_background);
            var size = CanvasSizeInPixels;

            if (fillBackground)
            {
                // The image is loaded the first time a texture is wanted and then cached; the
                // texture name gets a .png suffix.
                if (_backImage == null && ShowBackgroundImage 
                    && Theme.BackgroundTexture.Length > 0)
                {
                    _backImage = g.ImageFromFile(Theme.BackgroundTexture + ".png");
                }

                // Falls back to a flat fill when the theme has no texture or no image was loaded.
                if (_backImage != null && Theme.BackgroundTexture.Length > 0)
                {
                    g.DrawImage(_backImage, 0, 0, 
                        size.Width, size.Height);
                }
                else
                {
                    g.SetColor(Theme.BackgroundColor);
                    g.FillRect(0, 0, 
                        size.Width, size.Height);
                }
            }

            if (ShowGrid)
            {
                // Canvas Size
                int cx = size.Width;
                int cy = size.Height;
                
                // SnapGrid(0) gives 0 for the usual grid sizes, so the padding below decides where
                // the light lines start.
                int sxh = SnapGrid(0); 
                int syh = SnapGrid(0); 
                int sxh2 = SnapGrid(cx);
                int syh2 = SnapGrid(cy);

                // Clamp to size of canvas
                if (sxh < 0) sxh = 0; 
                if (sxh > cx) sxh = cx; 
                if (sxh2 < 0) sxh2 = 0; 
                if (sxh2 > cx) sxh2 = cx; 

                if (syh < 0) syh = 0; 
                if (syh > cy) syh = cy; 
                if (syh2 < 0) syh2 = 0; 
                if (syh2 > cy) syh2 = cy; 

                // Add a bit of padding around the edges
                if (sxh < 2 * GridSize) sxh = 2 * GridSize; 
                if (sxh2 > cx - 2 * GridSize) sxh2 = cx - 2 * GridSize; 
                if (syh < 2 * GridSize) syh = 2 * GridSize; 

                int i, j; 
                int x_right = cx - GridSize; 
                int y_bottom = cy - GridSize; 
                int x_left = GridSize; 
                int y_top = GridSize; 

                // Draw light gridlines every GridSize pixels
                g.SetColor(Theme.GridLightLineColor);
                for (i = sxh; i <= sxh2; i += GridSize) {
                    g.DrawLine(i, y_top, i, y_bottom, 1); 
                }
                for (j = syh; j <= y_bottom; j += GridSize) {
                    g.DrawLine(x_left, j, x_right, j, 1); 
                }

                // Draw thicker gridlines every 8*GridSize
                for (i = x_left; i < x_right; i+= 8*GridSize) {
                    g.DrawLine(i, y_top, i, y_bottom, 2); 
                }
                for (i = y_top; i < y_bottom; i+= 8*GridSize) {
                    g.DrawLine(x_left, i, x_right, i, 2); 
                }

                // Draw border around the canvas 
                g.SetColor(Theme.GridDarkLineColor);
                g.DrawLine(x_left, y_top, x_left, y_bottom, 1); 
                g.DrawLine(x_right, y_top, x_right, y_bottom, 1); 
                g.DrawLine(x_left, y_top, x_right, y_top, 1); 
                g.DrawLine(x_left, y_bottom, x_right, y_bottom, 1); 
            }
        }

        /// <summary>
        /// Seconds between the last two Draw calls while running, set to 0 when the gap exceeds one
        /// second; unchanged while stopped.
        /// </summary>
        public double TimeElapsedSinceDotsUpdated { get; private set; }

        /// <summary>
        /// Draws elements under the read lock so the list cannot change mid-frame. Highlight
        /// colours are recomputed first when scopes changed; each element receives the count of
        /// selected elements, then test nodes and, outside editing, error markers are drawn.
        /// </summary>
        public void Draw(IGraphics g)
        {
            long currentTime = GetCurrentTimeMillis();

            // Set scope highlight colours if required
            if (_needsScopeHighlights)
            {
                SetScopeHighlights();
            }

            if (!IsStopped)
            {
                // Time since last frame
                TimeElapsedSinceDotsUpdated = (currentTime - _lastDotsUpdatedTime) / 1000.0d;
                
                if (TimeElapsedSinceDotsUpdated > 1)
                {
                    // dots will jump if t is too big for the time since
                    // the elements moved in the last frame.
                    TimeElapsedSinceDotsUpdated = 0;   
                }
            }

            // Global Power setting
            CircuitElm.powerMult = Math.Exp(this.PowerBarValue / 4.762 - 7);
            int selectedItems = 0;
            _listLock.EnterReadLock();
            try 
            {

                // Counted in a separate pass because every element's Draw receives the total.
                foreach (CircuitElm elm in elmList)
                    selectedItems += (elm.Selected ? 1 : 0);

                // Draw elements
                foreach (CircuitElm elm in elmList)
                {
                    g.BeginEntity(elm);

                    // In power view the colour is preset to gray before the element draws.
                    if  (ShowPower) {
                        g.SetColor(Colors.Gray);
                    }

                    elm.Draw(g, selectedItems);
                }

                // Draw any nodes we want 
                g.SetColor(Colors.Blue);
                foreach (CircuitPoint pt in _testNodes)
                    g.FillOval(pt.X, pt.Y, 4, 4); 

                // Error markers are hidden while an edit is in progress.
                if (ShowErrors && !IsEditing) 
                {
                    foreach (var elm in elmList)
                        elm.DrawError(g);
                    DrawBadNodes(g);
                }
            }
            finally 
            {
                _listLock.ExitReadLock();
            }

            _lastDotsUpdatedTime = currentTime;
        }

        object _badNodes = new object();

        /// <summary>
        /// Marks with a red dot every visible node that has exactly one attached post yet lies
        /// inside the bounding box of some other element, meaning a post sits over an element
        /// without being connected to it. Reads nodeList and elmList without locking, relying on
        /// Draw holding the read lock.
        /// </summary>
        private void DrawBadNodes(IGraphics g)
        {
            g.BeginEntity(_badNodes);
            int numBadNodes = 0;

            for (int i = 0; i != nodeList.Count; i++)
            {
                var cn = getCircuitNode(i);
                // We just want the nodes with one connection
                if (!cn.IsInternal && cn.links.Count == 1)
                {
                    int numWires = 0;
                    CircuitNodeLink cnl = cn.links[0];
                    foreach (var elm in elmList)
                    {
                        if (cnl.elm != elm)
                        {
                            if (elm.boundingBox.Contains(cn.X, cn.Y))
                                numWires++;
                        }
                    }
                    if (numWires > 0)
                    {
                        g.SetColor(Colors.Red);
                        const float radius = 4;
                        g.FillOval(cn.X - radius, cn.Y - radius, 2 * radius, 2 * radius);
                        numBadNodes++;
                    }
                }
            }
        }

        /// <summary>
        /// Each element takes the colour of the first permanent scope track that uses it, or no
        /// highlight; the flag is cleared before the walk.
        /// </summary>
        private void SetScopeHighlights()
        {
            _listLock.EnterReadLock();
            try
            {
                _needsScopeHighlights = false;
                foreach (CircuitElm elm in elmList)
                {
                    var tracks = GetPermanentScopeTracksUsingElement(elm);
                    if (tracks.Count > 0)
                        elm.HighlightColor = tracks[0].Color;
                    else
                        elm.HighlightColor = null;
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Flags highlights for recomputation and raises ScopeListChanged unless FinalStop has run.
        /// </summary>
        private void OnScopeListChanged()
        {
            this._needsScopeHighlights = true;

            var h = ScopeListChanged;
            if (!_finalStopped && h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Caller holds the write lock. Refuses a scope already present or one beyond MaxScopes,
        /// returning false; an accepted scope is watched for Tracks changes.
        /// </summary>
        private bool InternalAddScope(Scope scope)
        {
            if (_scopeList.Contains(scope))
            {
                return false;
            }

            if (_scopeList.Count >= CirSim.MaxScopes)
            {
                return false;
            }
            
            _scopeList.Add(scope);
            Log.WriteLine("ADDED SCOPE");
            scope.PropertyChanged += HandleScopePropertyChanged;

            return true;
        }

        private void UnregisterScope(Scope scope)
        {
            scope.PropertyChanged -= HandleScopePropertyChanged;
        }

        /// <summary>
        /// Ignores scopes not in the list; otherwise stops watching the scope before removing it.
        /// </summary>
        private void InternalRemoveScope(Scope scope)
        {
            if (!_scopeList.Contains(scope))
            {
                return;
            }

            UnregisterScope(scope);
            _scopeList.Remove(scope);
            Log.WriteLine("REMOVED SCOPE");
        }

        /// <summary>
        /// Only a change to Tracks can alter which elements are highlighted.
        /// </summary>
        void HandleScopePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Tracks")
            {
                _needsScopeHighlights = true;
            }
        }

        List<Scope> _scopeList;

        /// <summary>
        /// Copy made under the read lock.
        /// </summary>
        public List<Scope> GetScopes()
        {
            _listLock.EnterReadLock();
            try
            {
                return new List<Scope>(_scopeList);
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The scope becomes ActiveScope even when InternalAddScope refuses it; the return value
        /// tells whether it was actually added. The change event is raised after the lock is
        /// released.
        /// </summary>
        public bool AddScope(Scope scope)
        {
            bool added = false;

            _listLock.EnterWriteLock();
            try
            {
                added = InternalAddScope(scope);
                this._activeScope = scope;
            }
            finally
            {
                _listLock.ExitWriteLock();
            }

            OnScopeListChanged();

            return added;
        }

        /// <summary>
        /// If the removed scope was active, the last remaining scope, or null, becomes active.
        /// </summary>
        public void RemoveScope(Scope scope) 
        {
            _listLock.EnterWriteLock();
            try
            {
                InternalRemoveScope(scope);

                if (this._activeScope == scope)
                {
                    this._activeScope = this._scopeList.LastOrDefault();
                }
            }
            finally
            {
                _listLock.ExitWriteLock();
            }

            OnScopeListChanged();
        }

        public Scope ActiveScope
        {
            get
            {
                return _activeScope;
            }
        }

        /// <summary>
        /// Ticks of 1 January 1970, so GetCurrentTimeMillis counts milliseconds from that date in
        /// UTC.
        /// </summary>
        private static readonly long Epoch = new DateTime(1970, 1, 1).Ticks;

        /// <summary>
        /// Runs AnalyzeCircuit at most once per request. The flag is cleared first, so a request
        /// made during the analysis stays pending. Returns true when it analyzed, which tells
        /// RunCircuit its copied arrays are outdated.
        /// </summary>
        private bool AnalyzeIfNeeded()
        {
            if (_needsAnalysis)
            {
                _needsAnalysis = false;
                AnalyzeCircuit();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called per frame. Analysis is checked before IsStopped, so a pending analysis can clear
        /// an error state and let the same call run. While stopped, SimTime is held at 0 and the
        /// epoch follows the clock, so resuming starts with no lag to catch up.
        /// </summary>
        public void Update(bool singleFrame = false)
        {
            // Are we re-analysing the circuit?
            AnalyzeIfNeeded();

            // OK, execute the current circuit state
            if (!IsStopped)
            {
                // The epoch is 0 only before the first running frame.
                if (_wallTimeEpoch == 0) // First run
                {
                    _wallTimeEpoch = GetCurrentTimeMillis();
                }

                try
                {
                    RunCircuit(singleFrame);
                }
                catch (Exception e)
                {
                    // An exception from an element becomes an error and a fresh analysis is
                    // requested; ReportError clears the request, so this order is what leaves it
                    // set.
                    ReportError(e);

                    SetNeedsAnalysis();
                }

                // Raised here, outside the lock, for errors reported during the run.
                InvokePendingErrorEvent();
            }
            else
            {
                // Stopped simulation, just animate the circuit
                SimTime = 0;
                _wallTimeEpoch = GetCurrentTimeMillis();
                // Keeps the stopped interval from being averaged into _bsTime.
                _startBsMillis = 0;
            }
        }

        /// <summary>
        /// Milliseconds since 1970 in UTC; the difference between two calls is elapsed wall time.
        /// </summary>
        public static long GetCurrentTimeMillis()
        {
            return (DateTime.UtcNow.Ticks - Epoch) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Raised at the end of every AnalyzeCircuit, including early returns for errors or an
        /// empty circuit, after the write lock is released.
        /// </summary>
        public event EventHandler Analyzed;

        /// <summary>
        /// analyzes the circuit to build matrix, determine node structure, etc.
        /// </summary>
        private void AnalyzeCircuit()
        {
            // The whole rebuild runs under the write lock. Steps: find ground, number nodes and
            // voltage sources, size and stamp the matrix, tie floating nodes to ground, reject
            // impossible loops, fold constant and equal unknowns, then factor once if the circuit
            // is linear. The finally block releases the lock before raising Analyzed and any
            // pending error.
            _listLock.EnterWriteLock();
            try
            {
                // An empty circuit leaves the previous node list and matrix in place; RunCircuit
                // drops the matrix when it sees no elements.
                if (elmList.Count == 0)
                    return;

                // Current tracking starts over for the new topology.
                _maxCurrentSinceAnalysis = null;
                int vscount = 0;
                nodeList = new List<CircuitNode>();
                bool gotGround = false;
                bool gotRail = false;
                CircuitElm volt = null;

                // After an error every element is reset and its error marks cleared, so the new
                // analysis starts from reset state.
                if (_hasError)
                {
                    _hasError = false;
                    foreach (CircuitElm elm in elmList)
                    {
                        elm.reset();
                        elm.CausingError = false;
                        elm.ErrorMessage = "";
                    }
                }

                // look for voltage or ground element
                foreach (CircuitElm elm in elmList)
                {
                    // The scan stops at the first GroundElm; gotRail and volt only matter when no
                    // ground exists, in which case the whole list is scanned.
                    if (elm is GroundElm)
                    {
                        gotGround = true;
                        break;
                    }
                    if (elm is RailElm)
                        gotRail = true;
                    if (volt == null && elm is VoltageElm)
                        volt = elm;
                }

                // Starts empty and takes the first element's box before unioning the rest; Inflate
                // then adds two grid cells per side, so a box at (64,64) sized 128×32 with
                // GridSize 32 becomes (0,0) sized 256×160.
                var bounds = new Rectangle();
                foreach (CircuitElm elm in elmList)
                {
                    if (bounds.Width == 0 && bounds.Height == 0)
                        bounds = elm.boundingBox;
                    else
                        bounds = Rectangle.Union(bounds, elm.boundingBox);
                }
                bounds.Inflate(2 * GridSize, 2 * GridSize);
                CircuitBoundingBox = bounds;

                // if no ground, and no rails, then the voltage elm's first terminal is ground
                if (!gotGround && volt != null && !gotRail)
                {
                    // Placing node 0 at the first voltage source's first post makes every post at
                    // that position ground when posts are matched below.
                    var groundNode = new CircuitNode();
                    var groundPt = volt.getPost(0);
                    groundNode.X = groundPt.X;
                    groundNode.Y = groundPt.Y;
                    nodeList.Add(groundNode);
                }
                else
                {
                    // otherwise allocate extra node for ground
                    var groundNode = new CircuitNode();
                    // Otherwise node 0 sits at (-1,-1); only a post at that exact position would
                    // be matched to it below.
                    groundNode.X = groundNode.Y = -1;
                    nodeList.Add(groundNode);
                }

                // allocate nodes and voltage sources
                foreach (CircuitElm elm in elmList)
                {
                    // Per element: internal nodes come after its posts, and its voltage sources
                    // are only counted here and numbered in the next pass.
                    int inodes = elm.getInternalNodeCount();
                    int ivs = elm.getVoltageSourceCount();
                    int posts = elm.getPostCount();

                    // allocate a node for each post and match posts to nodes
                    for (int j = 0; j != posts; j++)
                    {
                        // Posts at the same coordinates share a node; the search is linear, so a
                        // post either joins the first node at its position or creates a new one at
                        // the end of the list.
                        var pt = elm.getPost(j);
                        int k;
                        for (k = 0; k != nodeList.Count; k++)
                        {
                            var existing = getCircuitNode(k);
                            if (pt.X == existing.X && pt.Y == existing.Y)
                                break;
                        }
                        if (k == nodeList.Count)
                        {
                            var cn = new CircuitNode();
                            cn.X = pt.X;
                            cn.Y = pt.Y;
                            var cnl = new CircuitNodeLink();
                            cnl.num = j;
                            cnl.elm = elm;
                            cn.links.Add(cnl);
                            // The node number is the list index before the Add.
                            elm.setNode(j, nodeList.Count);
                            nodeList.Add(cn);
                        }
                        else
                        {
                            var cnl = new CircuitNodeLink();
                            cnl.num = j;
                            cnl.elm = elm;
                            getCircuitNode(k).links.Add(cnl);
                            elm.setNode(j, k);
                            // if it's the ground node, make sure the node voltage is 0,
                            // cause it may not get set later
                            if (k == 0)
                                elm.setNodeVoltage(j, 0);
                        }
                    }
                    for (int j = 0; j != inodes; j++)
                    {
                        // Internal nodes have no position, are never matched to posts, and are
                        // numbered after the element's posts (link num = posts + j).
                        var cn = new CircuitNode();
                        cn.X = cn.Y = -1;
                        cn.IsInternal = true;
                        var cnl = new CircuitNodeLink();
                        cnl.num = j + posts;
                        cnl.elm = elm;
                        cn.links.Add(cnl);
                        elm.setNode(cnl.num, nodeList.Count);
                        nodeList.Add(cn);
                    }
                    vscount += ivs;
                }

                // Second pass: number voltage sources in element order and note whether any
                // element is nonlinear.
                voltageSources = new CircuitElm[vscount];
                vscount = 0;
                circuitNonLinear = false;

                // determine if circuit is nonlinear
                foreach (CircuitElm elm in elmList)
                {
                    // One nonlinear element makes the whole circuit nonlinear, which makes
                    // RunCircuit refactor and iterate every step.
                    if (elm.nonLinear())
                        circuitNonLinear = true;
                    int ivs = elm.getVoltageSourceCount();
                    for (int j = 0; j != ivs; j++)
                    {
                        voltageSources[vscount] = elm;
                        elm.setVoltageSource(j, vscount++);
                    }
                }

                // Unknowns are every node except ground plus one current per voltage source: 4
                // nodes including ground and 2 sources give a 5×5 system. Ground is omitted
                // because its voltage is zero.
                int matrixSize = nodeList.Count - 1 + vscount;
                _circuitMatrix = new double[matrixSize * matrixSize];
                _circuitRightSide = new double[matrixSize];
                _origMatrix = new double[matrixSize * matrixSize];
                _origRightSide = new double[matrixSize];
                circuitMatrixSize = circuitMatrixFullSize = matrixSize;
                circuitRowInfo = new RowInfo[matrixSize];
                _circuitPermute = new int[matrixSize];
                for (int i = 0; i != matrixSize; i++)
                    circuitRowInfo[i] = new RowInfo();
                // Stamps use full-size indexes until simplification sets this flag.
                circuitNeedsMap = false;

                // stamp linear circuit elements
                foreach (CircuitElm elm in elmList)
                    elm.stamp();

                // determine nodes that are unconnected
                bool[] closure = new bool[nodeList.Count];
                // closure[n] means node n has a conduction path to ground. It spreads through
                // ground connections and through post pairs that getConnection reports as linked,
                // repeating until nothing changes.
                bool changed = true;
                closure[0] = true;
                while (changed)
                {
                    changed = false;
                    foreach (CircuitElm elm in elmList)
                    {
                        // loop through all the element's nodes to see if they are connected
                        // to other nodes not in closure
                        for (int j = 0; j < elm.getPostCount(); j++)
                        {
                            // A post not yet reached can only join through its own ground
                            // connection.
                            if (!closure[elm.getNode(j)])
                            {
                                if (elm.hasGroundConnection(j))
                                    closure[elm.getNode(j)] = changed = true;
                                continue;
                            }
                            for (int k = 0; k != elm.getPostCount(); k++)
                            {
                                if (j == k)
                                    continue;
                                int kn = elm.getNode(k);
                                // A reached post spreads reachability to every other post of the
                                // same element that getConnection links to it.
                                if (elm.getConnection(j, k) && !closure[kn])
                                {
                                    closure[kn] = true;
                                    changed = true;
                                }
                            }
                        }
                    }
                    // When the spread stalls, the first unreached non-internal node is tied to
                    // ground with 1e8 ohms and marked reached, and spreading resumes from it, so
                    // each floating group gets one such resistor and its voltage is defined.
                    if (!changed)
                    {
                        // connect unconnected nodes
                        for (int i = 0; i != nodeList.Count; i++)
                        {
                            if (!closure[i] && !getCircuitNode(i).IsInternal)
                            {
                                stampResistor(0, i, 1e8);
                                closure[i] = true;
                                changed = true;
                                break;
                            }
                        }
                    }
                }

                // Topology checks: an inductor with no path for its current is reset with a
                // warning, while a current source without a path, a zero-resistance loop of
                // sources and wires, or a loop of capacitors and sources stops the analysis with
                // an error.
                foreach (CircuitElm elm in elmList)
                {
                    // look for inductors with no current path
                    if (elm is InductorElm)
                    {
                        var fpi = new FindPathInfo(FindPathInfo.INDUCT, elm, elm.getNode(1), this);
                        // first try findPath with maximum depth of 5, to avoid slowdowns
                        if (!fpi.findPath(elm.getNode(0), 5) && !fpi.findPath(elm.getNode(0)))
                        {
                            ReportWarning("No path", elm);
                            elm.reset();
                        }
                    }
                    // look for current sources with no current path
                    if (elm is CurrentElm)
                    {
                        // The INDUCT search type is reused for current sources: the path may not
                        // pass through other current sources.
                        var fpi = new FindPathInfo(FindPathInfo.INDUCT, elm, elm.getNode(1), this);
                        if (!fpi.findPath(elm.getNode(0)))
                        {
                            ReportError("No path for current source!", elm);
                            return;
                        }
                    }
                    // look for voltage source loops
                    if ((elm is VoltageElm && elm.getPostCount() == 2) || elm is WireElm)
                    {
                        // A path between a two-post source's or wire's own terminals using only
                        // wires and voltage sources forms a loop with no resistance.
                        var fpi = new FindPathInfo(FindPathInfo.VOLTAGE, elm, elm.getNode(1), this);
                        if (fpi.findPath(elm.getNode(0)))
                        {
                            ReportError("Voltage source/wire loop with no resistance!", elm);
                            return;
                        }
                    }
                    // look for shorted caps, or caps w/ voltage but no R
                    if (elm is CapacitorElm)
                    {
                        // A capacitor whose terminals are joined by wires alone is shorted: it is
                        // reset and analysis continues.
                        var fpi = new FindPathInfo(FindPathInfo.SHORT, elm, elm.getNode(1), this);
                        if (fpi.findPath(elm.getNode(0)))
                        {
                            Log.WriteLine(elm + " shorted");
                            elm.reset();
                        }
                        else
                        {
                            // Otherwise a loop made only of wires, capacitors and voltage sources
                            // is an error.
                            fpi = new FindPathInfo(FindPathInfo.CAP_V, elm, elm.getNode(1), this);
                            if (fpi.findPath(elm.getNode(0)))
                            {
                                ReportError("Capacitor loop with no resistance!", elm);
                                return;
                            }
                        }
                    }
                }

                // simplify the matrix
                for (int i = 0; i != matrixSize; i++)
                {
                    // Simplification pass. A row with a single nonzero entry fixes that unknown's
                    // value; a row with two opposite entries and a zero right side makes two
                    // unknowns equal. Such rows are dropped and their unknowns become ROW_CONST or
                    // ROW_EQUAL.
                    int qm = -1, qp = -1;
                    double qv = 0;
                    RowInfo re = circuitRowInfo[i];
                    // Rows whose entries or right side change in doStep cannot be folded, nor can
                    // rows already dropped.
                    if (re.lsChanges || re.dropRow || re.rsChanges)
                        continue;
                    double rsadd = 0;

                    // look for rows that can be removed
                    int j;
                    for (j = 0; j != matrixSize; j++)
                    {
                        double q = _circuitMatrix[i * matrixSize + j];
                        if (circuitRowInfo[j].type == ROW_CONST)
                        {
                            // keep a running total of const values that have been removed already
                            rsadd -= circuitRowInfo[j].value * q;
                            continue;
                        }
                        if (q == 0)
                            continue;
                        // qp is the first nonzero column; qm is the second, accepted only if it is
                        // the exact negative of the first. A third nonzero, or a second that is
                        // not the negative, leaves j short of matrixSize and the row is kept.
                        if (qp == -1)
                        {
                            qp = j;
                            qv = q;
                            continue;
                        }
                        if (qm == -1 && q == -qv)
                        {
                            qm = j;
                            continue;
                        }
                        break;
                    }
                    if (j != matrixSize)
                        continue;

                    // A row whose every non-constant entry is zero has no unknown to solve for.
                    if (qp == -1)
                    {
                        ReportError("Matrix error", null);
                        return;
                    }
                    RowInfo elt = circuitRowInfo[qp];
                    if (qm == -1)
                    {
                        // we found a row with only one nonzero entry; that value is a constant
                        for (int k = 0; elt.type == ROW_EQUAL && k < 100; k++)
                        {
                            // follow the chain
                            qp = elt.nodeEq;
                            elt = circuitRowInfo[qp];
                        }
                        // Still ROW_EQUAL after 100 hops means a cycle or a very long chain;
                        // demoting the end to normal ends the chain.
                        if (elt.type == ROW_EQUAL)
                        {
                            // break equal chains
                            elt.type = ROW_NORMAL;
                        }
                        else if (elt.type == ROW_NORMAL)
                        {
                            // Example: coefficient 2 in the unknown's column, an already-constant
                            // column with coefficient 1 and value 4, right side 10: rsadd = -4 and
                            // the value is (10 - 4) / 2 = 3.
                            elt.type = ROW_CONST;
                            elt.value = (_circuitRightSide[i] + rsadd) / qv;
                            circuitRowInfo[i].dropRow = true;
                            // A new constant can make other rows foldable, so the scan restarts;
                            // the loop's i++ brings i back to 0.
                            i = -1; // start over from scratch
                        }
                    }
                    else if (_circuitRightSide[i] + rsadd == 0)
                    {
                        // we found a row with only two nonzero entries, and one
                        // is the negative of the other; the values are equal
                        if (elt.type != ROW_NORMAL)
                        {
                            // If the first unknown is already constant or equal, the second is
                            // marked equal to the first instead; if both are taken, the row is
                            // kept.
                            int qq = qm;
                            qm = qp;
                            qp = qq;
                            elt = circuitRowInfo[qp];
                            if (elt.type != ROW_NORMAL)
                                continue;
                        }
                        // For a wire stamped as a zero-volt source, the source row holds -1 and +1
                        // in its two node columns with a zero right side, so the two nodes become
                        // equal here.
                        elt.type = ROW_EQUAL;
                        elt.nodeEq = qm;
                        circuitRowInfo[i].dropRow = true;
                    }
                }

                // find size of new matrix
                int nn = 0;
                // Numbers the surviving columns. Normal unknowns get consecutive columns; equal
                // ones have their chain shortened to the final target, at most 100 hops and
                // stopping at a cycle back to themselves.
                for (int i = 0; i != matrixSize; i++)
                {
                    RowInfo elt = circuitRowInfo[i];
                    if (elt.type == ROW_NORMAL)
                    {
                        elt.mapCol = nn++;
                        continue;
                    }
                    if (elt.type == ROW_EQUAL)
                    {
                        // resolve chains of equality
                        for (int j = 0; j != 100; j++)
                        {
                            RowInfo e2 = circuitRowInfo[elt.nodeEq];
                            if (e2.type != ROW_EQUAL || i == e2.nodeEq)
                                break;
                            elt.nodeEq = e2.nodeEq;
                        }
                    }
                    if (elt.type == ROW_CONST)
                        elt.mapCol = -1;
                }
                // Resolves each equal unknown to its target's column, or turns it into a constant
                // when the target is constant.
                for (int i = 0; i != matrixSize; i++)
                {
                    RowInfo elt = circuitRowInfo[i];
                    if (elt.type == ROW_EQUAL)
                    {
                        RowInfo e2 = circuitRowInfo[elt.nodeEq];
                        if (e2.type == ROW_CONST)
                        {
                            // if something is equal to a const, it's a const
                            elt.type = e2.type;
                            elt.value = e2.value;
                            elt.mapCol = -1;
                        }
                        else
                        {
                            elt.mapCol = e2.mapCol;
                        }
                    }
                }

                // make the new, simplified matrix
                int newSize = nn;
                // Builds the reduced system: kept rows are renumbered in order, constant columns
                // move to the right side as value times coefficient, and equal columns add into
                // their shared column.
                double[] newMatrix = new double[newSize * newSize];
                double[] newRightSide = new double[newSize];
                int ii = 0;
                for (int i = 0; i != matrixSize; i++)
                {
                    RowInfo rri = circuitRowInfo[i];
                    // Dropped rows get mapRow -1.
                    if (rri.dropRow)
                    {
                        rri.mapRow = -1;
                        continue;
                    }
                    newRightSide[ii] = _circuitRightSide[i];
                    rri.mapRow = ii;
                    for (int j = 0; j != matrixSize; j++)
                    {
                        RowInfo ri = circuitRowInfo[j];
                        if (ri.type == ROW_CONST)
                            newRightSide[ii] -= ri.value * _circuitMatrix[i * circuitMatrixSize + j];
                        else
                            newMatrix[ii * newSize + ri.mapCol] += _circuitMatrix[i * circuitMatrixSize + j];
                    }
                    ii++;
                }

                // From here the matrix arrays have the reduced size; _origMatrix and
                // _origRightSide keep their full-size allocation and only their leading part is
                // used.
                _circuitMatrix = newMatrix;
                _circuitRightSide = newRightSide;
                matrixSize = circuitMatrixSize = newSize;
                for (int i = 0; i != matrixSize; i++)
                    _origRightSide[i] = _circuitRightSide[i];
                for (int i = 0; i != matrixSize; i++)
                    for (int j = 0; j != matrixSize; j++)
                        _origMatrix[i * matrixSize + j] = _circuitMatrix[i * matrixSize + j];
                // Later stamps, including every doStep, now go through the row and column maps.
                circuitNeedsMap = true;

                // if a matrix is linear, we can do the lu_factor here instead of
                // needing to do it every frame
                if (!circuitNonLinear && !lu_factor(_circuitMatrix, circuitMatrixSize, _circuitPermute, new double[circuitMatrixSize]))
                {
                    // A linear circuit whose reduced matrix is singular stops here; a nonlinear
                    // one is factored per subiteration in RunCircuit instead.
                    ReportError("Singular matrix!", null);
                    return;
                }
            }
            finally
            {
                _listLock.ExitWriteLock();

                // Raised after releasing the lock so handlers may call members that take it.
                var h = Analyzed;
                if (!_finalStopped && h != null)
                {
                    h(this, EventArgs.Empty);
                }

                InvokePendingErrorEvent();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Suppressed once FinalStop has run.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            var h = PropertyChanged;
            if (!_finalStopped && h != null)
            {
                var args = new PropertyChangedEventArgs(propertyName);
                h(this, args);
            }
        }

        /// <summary>
        /// Warnings are only logged; they do not stop the simulation.
        /// </summary>
        private void ReportWarning(string s, CircuitElm ce)
        {
            Log.WriteLine("{0} {1}", ce, s);
        }

        /// <summary>
        /// Requests analysis and resets every element's state; used when the simulation is
        /// unpaused.
        /// </summary>
        private void ResetSim()
        {
            SetNeedsAnalysis();
            _listLock.EnterReadLock();
            try
            {
                foreach (var elm in elmList)
                {
                    elm.reset();
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        private bool _isPaused;
        private bool _hasError;

        /// <summary>
        /// True while paused or after an error.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                return _isPaused || _hasError;
            }
        }

        /// <summary>
        /// Unpausing resets all elements and requests a new analysis, so a resumed run starts from
        /// reset state. IsStopped is reported on any change.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
            set
            {
                if (_isPaused != value)
                {
                    _isPaused = value;
                    if (!_isPaused)
                    {
                        ResetSim();
                    }
                    this.OnPropertyChanged("IsStopped");
                }
            }
        }

        public bool HasError
        {
            get
            {
                return _hasError;
            }
        }

        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Reports only the exception message, without an element.
        /// </summary>
        public void ReportError(Exception ex)
        {
            ReportError(ex.Message, null);
        }

        /// <summary>
        /// Stops the simulation: sets the error flag, marks the culprit element if any, and cancels
        /// any pending analysis so the error stays until something calls SetNeedsAnalysis. The
        /// event is stored for InvokePendingErrorEvent rather than raised here, because callers may
        /// hold _listLock.
        /// </summary>
        public void ReportError(string s, CircuitElm ce)
        {
            Log.WriteLine("SIM ERROR: {0}", s);
            _hasError = true;

            if (ce != null)
            {
                ce.CausingError = true;
                ce.ErrorMessage = s;
            }

            _needsAnalysis = false;

            _pendingErrorEvent = new ErrorEventArgs(s, ce);
        }

        /// <summary>
        /// Raises a stored error once, then reports IsStopped and HasError as changed on every
        /// call, error or not.
        /// </summary>
        private void InvokePendingErrorEvent()
        {
            var p = _pendingErrorEvent;
            if (p != null)
            {
                _pendingErrorEvent = null;
                var h = Error;
                if (!_finalStopped && h != null)
                {
                    h(this, p);
                }
            }

            this.OnPropertyChanged("IsStopped");
            this.OnPropertyChanged("HasError");
        }

        #region Matrix stamping

        // stamp a voltage-controlled voltage source
        private void stampVCVS(int n1, int n2, double coef, int vs)
        {
            // Adds coef times (V(n1) - V(n2)) to the left side of voltage source row vs.
            int vn = nodeList.Count + vs;
            stampMatrix(vn, n1, coef);
            stampMatrix(vn, n2, -coef);
        }

        // stamp independent voltage source #vs, from n1 to n2, amount v
        public void stampVoltageSource(int n1, int n2, int vs, double v)
        {
            // Modified nodal analysis stamp: the source's row enforces V(n2) - V(n1) = v, and its
            // current column adds the source current to node n1's equation and subtracts it from
            // n2's. Index vn counts past all nodes, so after the ground shift it lands at row
            // nodes - 1 + vs.
            int vn = nodeList.Count + vs;
            stampMatrix(vn, n1, -1);
            stampMatrix(vn, n2, 1);
            stampRightSide(vn, v);
            stampMatrix(n1, vn, 1);
            stampMatrix(n2, vn, -1);
        }

        // use this if the amount of voltage is going to be updated in doStep()
        public void stampVoltageSource(int n1, int n2, int vs)
        {
            // Same matrix entries, but the right side is only flagged as changing, so
            // simplification keeps this row and doStep supplies the value through
            // updateVoltageSource.
            int vn = nodeList.Count + vs;
            stampMatrix(vn, n1, -1);
            stampMatrix(vn, n2, 1);
            stampRightSide(vn);
            stampMatrix(n1, vn, 1);
            stampMatrix(n2, vn, -1);
        }

        /// <summary>
        /// Writes only the right side of the source's row; meant for doStep after
        /// stampVoltageSource without a value.
        /// </summary>
        public void updateVoltageSource(int n1, int n2, int vs, double v)
        {
            int vn = nodeList.Count + vs;
            stampRightSide(vn, v);
        }

        /// <summary>
        /// Adds conductance 1/r to both diagonal entries and subtracts it from both cross entries;
        /// a 1 kΩ resistor stamps 0.001. A zero or NaN resistance would give an infinite or NaN
        /// conductance, so it is logged and 1 is stamped instead.
        /// </summary>
        public void stampResistor(int n1, int n2, double r)
        {
            double r0 = 1 / r;
            if (double.IsNaN(r0) || double.IsInfinity(r0))
            {
                Log.WriteLine("Bad resistance " + r + " " + r0);
                r0 = 1;
            }
            stampMatrix(n1, n1, r0);
            stampMatrix(n2, n2, r0);
            stampMatrix(n1, n2, -r0);
            stampMatrix(n2, n1, -r0);
        }

        /// <summary>
        /// Same pattern as stampResistor but takes the conductance directly, without the zero
        /// check.
        /// </summary>
        public void stampConductance(int n1, int n2, double r0)
        {
            stampMatrix(n1, n1, r0);
            stampMatrix(n2, n2, r0);
            stampMatrix(n1, n2, -r0);
            stampMatrix(n2, n1, -r0);
        }

        // current from cn1 to cn2 is equal to voltage from vn1 to vn2, divided by g
        public void stampVCCurrentSource(int cn1, int cn2, int vn1, int vn2, double g)
        {
            // Adds g·(V(vn1) - V(vn2)) to node cn1's equation and subtracts it from cn2's, the
            // sign pattern a conductance g between cn1 and cn2 would have if its voltage came from
            // vn1 and vn2.
            stampMatrix(cn1, vn1, g);
            stampMatrix(cn2, vn2, g);
            stampMatrix(cn1, vn2, -g);
            stampMatrix(cn2, vn1, -g);
        }

        /// <summary>
        /// Puts -i on n1's right side and +i on n2's: current i drawn from n1 and delivered to n2.
        /// </summary>
        public void stampCurrentSource(int n1, int n2, double i)
        {
            stampRightSide(n1, -i);
            stampRightSide(n2, i);
        }

        // stamp a current source from n1 to n2 depending on current through vs
        private void stampCCCS(int n1, int n2, int vs, double gain)
        {
            // Adds gain times the current of source vs into node n1's equation and subtracts it
            // from n2's.
            int vn = nodeList.Count + vs;
            stampMatrix(n1, vn, gain);
            stampMatrix(n2, vn, -gain);
        }

        // stamp value x in row i, column j, meaning that a voltage change
        // of dv in node j will increase the current into node i by x dv.
        // (Unless i or j is a voltage source node.)
        public void stampMatrix(int i, int j, double x)
        {
            // Indexes are node numbers with 0 as ground; any row or column 0 is dropped, since
            // ground's voltage is zero. Before simplification the index is shifted down by one;
            // afterwards the row goes through mapRow and the column through mapCol, and a constant
            // column folds into the right side: x = 0.5 against a constant of 5 subtracts 2.5.
            if (i > 0 && j > 0)
            {
                if (circuitNeedsMap)
                {
                    i = circuitRowInfo[i - 1].mapRow;
                    RowInfo ri = circuitRowInfo[j - 1];
                    if (ri.type == ROW_CONST)
                    {
                        _circuitRightSide[i] -= x * ri.value;
                        return;
                    }
                    j = ri.mapCol;
                }
                else
                {
                    i--;
                    j--;
                }
                _circuitMatrix[i * circuitMatrixSize + j] += x;
            }
        }

        // stamp value x on the right side of row i, representing an
        // independent current source flowing into node i
        public void stampRightSide(int i, double x)
        {
            // Ground (0) is ignored; otherwise the same index shift or row map as stampMatrix.
            if (i > 0)
            {
                if (circuitNeedsMap)
                    i = circuitRowInfo[i - 1].mapRow;
                else
                    i--;
                _circuitRightSide[i] += x;
            }
        }

        // indicate that the value on the right side of row i changes in doStep()
        public void stampRightSide(int i)
        {
            // Marks the row so simplification will not fold it.
            if (i > 0)
                circuitRowInfo[i - 1].rsChanges = true;
        }

        // indicate that the values on the left side of row i change in doStep()
        public void stampNonLinear(int i)
        {
            // Marks the row's entries as changing so simplification leaves it alone; whether the
            // circuit is treated as nonlinear is decided by nonLinear(), not by this.
            if (i > 0)
                circuitRowInfo[i - 1].lsChanges = true;
        }

        #endregion

        /// <summary>
        /// Bandwidth is the reciprocal of the time step. The setter clamps to the limits and, if
        /// any element needs it, rounds up to a power of two: 5000 Hz becomes 2^13 = 8192 Hz. It
        /// takes the read lock through GetAllElements, so it must not be set while holding the
        /// write lock.
        /// </summary>
        public double SimBandwidth
        {
            get
            {
                return 1 / SimTimeStep;
            }
            set
            {
                double bw = value;
                if (bw < MinSimBandwidth)
                    bw = MinSimBandwidth;
                if (bw > MaxSimBandwidth)
                    bw = MaxSimBandwidth;

                bool needsPowerOf2 = GetAllElements().Any(e => e.NeedsPowerOf2SimBandwidth);
                if (needsPowerOf2)
                {
                    double exponent = Math.Ceiling(Math.Log(bw) / Math.Log(2));
                    bw = Math.Pow(2, exponent);
                    if (bw > MaxSimBandwidth)
                        bw = MaxSimBandwidth;
                }

                SimTimeStep = 1 / bw;
            }
        }

        /// <summary>
        /// Moves the bandwidth to the largest MinSimBandwidth any element asks for, at least the
        /// global minimum, lowering it too when elements ask for less. Changes under 0.1% are
        /// ignored: from 4096 Hz, a target of 4100 Hz differs by about 0.098% and is skipped.
        /// </summary>
        public void AutoSetBandwidth()
        {
            double bw = MinSimBandwidth;
            var elms = GetAllElements();
            foreach (var elm in elms)
                bw = Math.Max(bw, elm.MinSimBandwidth);

            double oldBw = SimBandwidth;
            if (Math.Abs(bw - oldBw) / oldBw > 0.001)
            {
                SimBandwidth = bw;
                Log.WriteLine("AUTO Old BW = {0}, New BW = {1}", oldBw, SimBandwidth);
            }
        }

        /// <summary>
        /// Reset to true before each subiteration; if it is false after doStep, a nonlinear circuit
        /// is solved again.
        /// </summary>
        public bool converged { get; set; }

        /// <summary>
        /// Index of the current subiteration within the running time step.
        /// </summary>
        public int subIterations { get; private set; }

        /// <summary>
        /// Iteration count for real-time mode. Lag is wall time since the epoch minus SimTime. Each
        /// step gains SimTimeStep minus the measured wall time per step; if that gain is not
        /// positive, or the lag had to be cut, the run counts as overwhelmed, and two overwhelmed
        /// runs in a row double the time step.
        /// </summary>
        private int AdjustTimingToKeepInRealTime()
        {
            double wallTime = (_startMillis - _wallTimeEpoch) / 1000.0;
            bool overwhelmed = false;

            double behind = wallTime - SimTime;
            if (behind > 0.4)
            {
                // Skips simulated time ahead instead of catching up, leaving 0.1 s of lag: 1.5 s
                // behind jumps 1.4 s.
                double chop = behind - 0.1;
                Log.WriteLine("CHOP " + chop);
                overwhelmed = true;
                SimTime += chop;
            }

            double gainPerStep = SimTimeStep - _lastWallTimeStep;
            if (gainPerStep <= 0)
            {
                overwhelmed = true;
                gainPerStep = SimTimeStep;
            }

            if (overwhelmed)
                _overwhelmedCount++;
            else
                _overwhelmedCount = 0;

            // Doubling the step halves the bandwidth: 1/4096 s becomes 1/2048 s, until a doubling
            // would reach MaxSimTimeStep, which is then used directly.
            if (_overwhelmedCount >= 2)
            {
                if (SimTimeStep * 2 < MaxSimTimeStep)
                {
                    Log.WriteLine("Decreased bandwidth from {0:0} to {1:0}", 1 / SimTimeStep, 1 / (SimTimeStep * 2));
                    SimTimeStep *= 2;
                }
                else
                {
                    SimTimeStep = MaxSimTimeStep;
                }
                _overwhelmedCount = 0;
                gainPerStep = SimTimeStep - _lastWallTimeStep;
            }

            // Enough steps to cover the lag plus the expected gap until the next call: with a
            // 1/4096 s step, 100 µs of wall time per step, 0.05 s lag and _bsTime 0.1 s, 0.15 /
            // 0.000144 ≈ 1040 steps; at least 1.
            int iterations = (int)((wallTime - SimTime + _bsTime) / gainPerStep);
            if (iterations <= 0)
                iterations = 1;

            const double maxWallTime = 2;
            // When overwhelmed, a run is capped at about two seconds of wall time: at 1 ms per
            // step, 2000 iterations.
            if (overwhelmed && _lastWallTimeStep > 0 && iterations * _lastWallTimeStep > maxWallTime)
            {
                Log.WriteLine("Capped from {0} to {1}", iterations * _lastWallTimeStep, maxWallTime);
                iterations = (int)(maxWallTime / _lastWallTimeStep);
            }

            return iterations;
        }

        /// <summary>
        /// Iteration count when real time is not required. No lag gives a single step; otherwise
        /// the lag in steps, capped at about one second of wall time per run but never below 100.
        /// While editing, counts of 100 or more are divided by ten. Example: 0.5 s behind at 1/4096
        /// s is 2048 steps, capped to 1000 at 1 ms per step, or 100 while editing.
        /// </summary>
        private int ChooseNumIterations()
        {
            double wallTime = (_startMillis - _wallTimeEpoch) / 1000.0;
            double behind = wallTime - SimTime;
            int iterations = 100;
            if (behind <= 0)
            {
                iterations = 1;
            }
            else
            {
                iterations = (int)(behind / SimTimeStep + 0.5);
                if (_lastWallTimeStep > 0)
                    iterations = Math.Min((int)(1 / _lastWallTimeStep), iterations);
                if (iterations < 100)
                    iterations = 100;
            }

            if (IsEditing && iterations >= 100)
                iterations /= 10;

            return iterations;
        }

        /// <summary>
        /// Advances the circuit by a number of time steps. Element, node and scope lists are copied
        /// under the read lock and the solve runs without it. Each step lets elements start the
        /// step, then repeats: restore the analyzed matrix, let elements stamp their changing
        /// parts, factor if nonlinear, solve, and hand node voltages and source currents back,
        /// until a linear circuit has solved once or a nonlinear one has converged.
        /// </summary>
        private void RunCircuit(bool singleFrame)
        {
            CircuitElm[] elms = null;
            CircuitNode[] nodes = null;
            Scope[] scopes = null;

            _listLock.EnterReadLock();
            try
            {
                elms = elmList.ToArray();
                nodes = nodeList.ToArray();
                scopes = _scopeList.ToArray();
            }
            finally
            {
                _listLock.ExitReadLock();
            }

            int numElms = elms.Length;
            int numNodes = nodes.Length;
            int numScopes = scopes.Length;

            // No analyzed matrix or no elements: nothing to run, and the matrix is dropped.
            if (_circuitMatrix == null || numElms == 0)
            {
                _circuitMatrix = null;
                return;
            }

            // Scratch space for lu_factor in nonlinear runs.
            double[] scaleFactors = new double[circuitMatrixSize];

            _startMillis = GetCurrentTimeMillis();
            // Gap between the end of the last run and now, blended 10% into _bsTime: 0.1 s
            // smoothed with a 0.02 s gap gives 0.092 s.
            if (_startBsMillis != 0)
            {
                double bsTime = (_startMillis - _startBsMillis) / 1000.0;
                _bsTime = 0.9 * _bsTime + 0.1 * bsTime;
            }
            _startBsMillis = 0;

            // singleFrame forces exactly one time step.
            int iterations = 0;
            if (singleFrame)
                iterations = 1;
            else if (KeepInRealTime)
                iterations = AdjustTimingToKeepInRealTime();
            else
                iterations = ChooseNumIterations();

            for (int iter = 1; iter <= iterations; iter++)
            {
                // Checked every step because an error or FinalStop may arrive between steps.
                if (_finalStopped || _hasError)
                    return;

                // If an edit requested analysis, the circuit has just been re-analyzed and the
                // copied arrays no longer match, so this run ends.
                if (AnalyzeIfNeeded())
                    return;

                for (int i = 0; i != numElms; i++)
                    elms[i].startIteration();

                for (int i = 0; i != numScopes; i++)
                    scopes[i].StartIteration(this);

                // Limit for nonlinear convergence; reaching it is reported as an error.
                const int subiterCount = 5000;
                int subiter;
                for (subiter = 0; subiter != subiterCount && !_hasError; subiter++)
                {
                    converged = true;
                    subIterations = subiter;

                    // doStep adds to the right side and, when nonlinear, to the matrix, so both
                    // start from the analyzed values each time.
                    Buffer.BlockCopy(_origRightSide, 0, _circuitRightSide, 0, circuitMatrixSize * sizeof(double));
                    if (circuitNonLinear)
                        Buffer.BlockCopy(_origMatrix, 0, _circuitMatrix, 0, circuitMatrixSize * circuitMatrixSize * sizeof(double));

                    for (int i = 0; i != numElms; i++)
                        elms[i].doStep();

                    if (_hasError)
                        return;

                    // Converged after at least one solve means the previous solution stands; the
                    // first subiteration always solves.
                    if (circuitNonLinear)
                    {
                        if (converged && subiter > 0)
                            break;
                        if (!lu_factor(_circuitMatrix, circuitMatrixSize, _circuitPermute, scaleFactors))
                        {
                            ReportError("Singular matrix!", null);
                            return;
                        }
                    }

                    // For a linear circuit the factors come from AnalyzeCircuit; only the right
                    // side changes between steps.
                    lu_solve(_circuitMatrix, circuitMatrixSize, _circuitPermute, _circuitRightSide);

                    // Maps every unknown of the full system to its value: constants come from
                    // RowInfo, others from the solved column. The first nodes - 1 unknowns are
                    // node voltages (node j+1, since ground is not an unknown) given to every
                    // linked post; the rest are voltage source currents.
                    for (int j = 0; j != circuitMatrixFullSize; j++)
                    {
                        RowInfo ri = circuitRowInfo[j];
                        double res = 0;
                        if (ri.type == ROW_CONST)
                            res = ri.value;
                        else
                            res = _circuitRightSide[ri.mapCol];

                        // A NaN result marks the step unconverged and stops handing out values for
                        // this subiteration.
                        if (double.IsNaN(res))
                        {
                            converged = false;
                            break;
                        }

                        if (j < numNodes - 1)
                        {
                            CircuitNode cn = nodes[j + 1];
                            int numLinks = cn.links.Count;
                            for (int k = 0; k != numLinks; k++)
                            {
                                CircuitNodeLink cnl = cn.links[k];
                                cnl.elm.setNodeVoltage(cnl.num, res);
                            }
                        }
                        else
                        {
                            // Index into voltageSources; setCurrent receives that number and the
                            // solved current.
                            int ji = j - (numNodes - 1);
                            voltageSources[ji].setCurrent(ji, res);
                        }
                    }

                    // A linear circuit needs only one solve per step.
                    if (!circuitNonLinear)
                        break;
                }

                if (subiter == subiterCount)
                {
                    ReportError("Convergence failed!", null);
                    break;
                }

                // SimTime advances only after a completed step.
                SimTime += SimTimeStep;
            }

            long endMillis = GetCurrentTimeMillis();
            double wallTime = (endMillis - _startMillis) / 1000.0;
            // Per-step wall time is measured only on long enough runs (over 0.5 s of wall time or
            // 0.25 s of simulated time, and more than 30 steps), smoothed with weight 0.8 on the
            // old value: 0.0002 s old and 0.0005 s new give 0.00026 s.
            if (wallTime > 0.5 || iterations * SimTimeStep > 0.25)
            {
                if (iterations > 30)
                {
                    const double alpha = 0.8;
                    double wallTimeStep = wallTime / iterations;
                    if (_lastWallTimeStep < 1e-6)
                        _lastWallTimeStep = wallTimeStep;
                    else
                        _lastWallTimeStep = alpha * _lastWallTimeStep + (1 - alpha) * wallTimeStep;
                }
            }
            // Start of the gap the next run measures.
            _startBsMillis = endMillis;

            // Largest absolute element current of this run, merged into the maximum since
            // analysis.
            double maxCurrent = 0;
            foreach (CircuitElm elm in elms)
                maxCurrent = Math.Max(maxCurrent, Math.Abs(elm.getCurrent()));

            if (_maxCurrentSinceAnalysis.HasValue)
                _maxCurrentSinceAnalysis = Math.Max(_maxCurrentSinceAnalysis.Value, maxCurrent);
            else
                _maxCurrentSinceAnalysis = maxCurrent;
        }

        private static int min(int a, int b)
        {
            return (a < b) ? a : b;
        }

        private static int max(int a, int b)
        {
            return (a > b) ? a : b;
        }

        /// <summary>
        /// Text for the hint stored in the dump; the elements at hintItem1 and hintItem2 must have
        /// the expected types, otherwise null. For R = 1 kΩ and C = 1 µF, RC is 1 ms and 1/(2πRC)
        /// is about 159 Hz; L = 1 mH with C = 1 µF resonates near 5.03 kHz.
        /// </summary>
        private string getHint()
        {
            CircuitElm c1 = getElm(hintItem1);
            CircuitElm c2 = getElm(hintItem2);
            if (c1 == null || c2 == null)
                return null;

            if (hintType == HINT_LC)
            {
                if (!(c1 is InductorElm))
                    return null;
                if (!(c2 is CapacitorElm))
                    return null;
                var ie = (InductorElm)c1;
                var ce = (CapacitorElm)c2;
                return "res.f = " + CircuitElm.getUnitText(1 / (2 * pi * Math.Sqrt(ie.inductance * ce.Capacitance)), "Hz");
            }
            if (hintType == HINT_RC)
            {
                if (!(c1 is ResistorElm))
                    return null;
                if (!(c2 is CapacitorElm))
                    return null;
                var re = (ResistorElm)c1;
                var ce = (CapacitorElm)c2;
                return "RC = " + CircuitElm.getUnitText(re.Resistance * ce.Capacitance, "s");
            }
            if (hintType == HINT_3DB_C)
            {
                if (!(c1 is ResistorElm))
                    return null;
                if (!(c2 is CapacitorElm))
                    return null;
                var re = (ResistorElm)c1;
                var ce = (CapacitorElm)c2;
                return "f.3db = " + CircuitElm.getUnitText(1 / (2 * pi * re.Resistance * ce.Capacitance), "Hz");
            }
            if (hintType == HINT_3DB_L)
            {
                if (!(c1 is ResistorElm))
                    return null;
                if (!(c2 is InductorElm))
                    return null;
                var re = (ResistorElm)c1;
                var ie = (InductorElm)c2;
                return "f.3db = " + CircuitElm.getUnitText(re.Resistance / (2 * pi * ie.inductance), "Hz");
            }
            if (hintType == HINT_TWINT)
            {
                if (!(c1 is ResistorElm))
                    return null;
                if (!(c2 is CapacitorElm))
                    return null;
                var re = (ResistorElm)c1;
                var ce = (CapacitorElm)c2;
                return "fc = " + CircuitElm.getUnitText(1 / (2 * pi * re.Resistance * ce.Capacitance), "Hz");
            }
            return null;
        }

        // factors a matrix into upper and lower triangular matrices by
        // gaussian elimination. On entry, a[0..n-1][0..n-1] is the
        // matrix to be factored. ipvt[] returns an integer vector of pivot
        // indices, used in the lu_solve() routine.
        private static bool lu_factor(double[] a, int n, int[] ipvt, double[] scaleFactors)
        {
            // Crout LU factorization with partial pivoting, in place on the row-major array a;
            // returns false only when a row is entirely zero. Each column first completes the
            // upper triangle above the diagonal, then the lower part, choosing the largest
            // magnitude as pivot and recording its row in ipvt. A zero pivot becomes 1e-18, and
            // entries under the pivot are divided by it to form L with an implied unit diagonal.
            int i, j, k;

            // divide each row by its largest element, keeping track of the
            // scaling factors
            for (i = 0; i != n; i++)
            {
                double largest = 0;
                int rowi = i * n;
                for (j = 0; j != n; j++)
                {
                    double v = a[rowi + j];
                    double x = v >= 0 ? v : -v;
                    if (x > largest)
                        largest = x;
                }
                // if all zeros, it's a singular matrix
                if (largest == 0)
                    return false;
                // Reciprocal of the row's largest magnitude, stored per row in scaleFactors.
                scaleFactors[i] = 1.0 / largest;
            }

            // use Crout's method; loop through the columns
            for (j = 0; j != n; j++)
            {
                // calculate upper triangular elements for this column
                for (i = 0; i != j; i++)
                {
                    int rowi = i * n;
                    double q = a[rowi + j];
                    for (k = 0; k != i; k++)
                        q -= a[rowi + k] * a[k * n + j];
                    a[rowi + j] = q;
                }

                // calculate lower triangular elements for this column
                double largest = 0;
                int largestRow = 0;
                // Ties go to the later row because the comparison is >=.
                for (i = j; i != n; i++)
                {
                    int rowi = i * n;
                    double q = a[rowi + j];
                    for (k = 0; k != j; k++)
                        q -= a[rowi + k] * a[k * n + j];
                    a[rowi + j] = q;
                    double x = q >= 0 ? q : -q;
                    if (x >= largest)
                    {
                        largest = x;
                        largestRow = i;
                    }
                }

                // pivoting
                int rowj = j * n;
                // Whole rows are swapped, including L entries already computed; row j's scale
                // factor is copied into the pivot row's slot.
                if (j != largestRow)
                {
                    int rowLargest = largestRow * n;
                    for (k = 0; k != n; k++)
                    {
                        double x = a[rowLargest + k];
                        a[rowLargest + k] = a[rowj + k];
                        a[rowj + k] = x;
                    }
                    scaleFactors[largestRow] = scaleFactors[j];
                }

                // keep track of row interchanges
                ipvt[j] = largestRow;

                // avoid zeros
                if (a[rowj + j] == 0.0)
                    a[rowj + j] = 1e-18;

                if (j != n - 1)
                {
                    double mult = 1.0 / a[rowj + j];
                    for (i = j + 1; i != n; i++)
                        a[i * n + j] *= mult;
                }
            }
            return true;
        }

        // Solves the set of n linear equations using a LU factorization
        // previously performed by lu_factor. On input, b[0..n-1] is the right
        // hand side of the equations, and on output, contains the solution.
        private static void lu_solve(double[] a, int n, int[] ipvt, double[] b)
        {
            // Solves in place with factors from lu_factor: replay the row swaps recorded in ipvt,
            // forward-substitute with the unit lower triangle, then back-substitute with the upper
            // triangle. b holds the right side on entry and the solution on exit.
            int i;
            int rowi;

            // find first nonzero b element
            for (i = 0; i != n; i++)
            {
                // Applies swaps until the first nonzero value; everything before it stays zero
                // through forward substitution, so the sums below start at bi. If b is all zero,
                // bi is n and the result is all zero.
                int row = ipvt[i];

                double swap = b[row];
                b[row] = b[i];
                b[i] = swap;
                if (swap != 0)
                    break;
            }

            // bi is the first row holding a nonzero value after swapping.
            int bi = i++;
            for (; i < n; i++)
            {
                int row = ipvt[i];
                int j;
                double tot = b[row];

                b[row] = b[i];
                rowi = i * n;
                // forward substitution using the lower triangular matrix
                for (j = bi; j < i; j++)
                    tot -= a[rowi + j] * b[j];
                b[i] = tot;
            }
            for (i = n - 1; i >= 0; i--)
            {
                double tot = b[i];
                rowi = i * n;

                // back-substitution using the upper triangular matrix
                for (int j = i + 1; j != n; j++)
                    tot -= a[rowi + j] * b[j];
                // Division by the diagonal of U, which lu_factor keeps nonzero.
                b[i] = tot / a[rowi + i];
            }
        }

        public bool NeedsAnalysis
        {
            get
            {
                return _needsAnalysis;
            }
        }

        /// <summary>
        /// Called after any change that affects topology or element values; the next Update, or the
        /// next step of a running RunCircuit, re-analyzes.
        /// </summary>
        public void SetNeedsAnalysis()
        {
            _needsAnalysis = true;
        }

        /// <summary>
        /// Null for an index past the end; takes no lock, and a negative index throws.
        /// </summary>
        public CircuitNode getCircuitNode(int nodeIndex)
        {
            if (nodeIndex >= nodeList.Count)
                return null;
            return nodeList[nodeIndex];
        }

        /// <summary>
        /// Element at index n under the read lock; null past the end.
        /// </summary>
        public CircuitElm getElm(int n)
        {
            _listLock.EnterReadLock();
            try
            {
                if (n >= elmList.Count)
                    return null;
                return elmList[n];
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Serializes the circuit as text: a '$' header with the options, one dump line per element
        /// followed by a '&gt; name' line when named, a line per scope that has tracks, and an 'h'
        /// hint line when a hint is set. ReadDump parses the same format.
        /// </summary>
        public string DumpCircuit()
        {
            // Flag bits: 1 dots, 2 IEC symbols, 4 voltage colour off, 8 power, 16 values off, 32
            // keep-connected off, 64 electron flow, 128 automatic bandwidth off. The defaults with
            // dots on give 1.
            int f = ShowDots ? 1 : 0;
            f |= IsEuroResistor ? 2 : 0;
            f |= ShowVoltage ? 0 : 4;
            f |= ShowPower ? 8 : 0;
            f |= ShowValues ? 0 : 16;
            f |= ShouldKeepConnected ? 0 : 32;
            f |= ShowElectronFlow ? 64 : 0;
            f |= ShouldAutoSetBandwidth ? 0 : 128;

            var sb = new StringBuilder();
            var culture = CultureInfo.InvariantCulture;

            // Header fields in order: flags, grid size, time step, a fixed 0, voltage range, power
            // slider, theme name, canvas width, canvas height, real-time flag. Numbers use the
            // invariant culture so the text reads back under any culture.
            sb.AppendLine("$ " + f.ToString(culture) +
                " " + GridSize.ToString(culture) +
                " " + SimTimeStep.ToString(culture) +
                " " + 0 +
                " " + CircuitElm.voltageRange.ToString(culture) +
                " " + PowerBarValue.ToString(culture) +
                " " + ThemeName +
                " " + CanvasSizeInPixels.Width.ToString(culture) +
                " " + CanvasSizeInPixels.Height.ToString(culture) +
                " " + (KeepInRealTime ? "true" : "false") +
                "\n");

            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                {
                    // The name line must directly follow its element; ReadDump attaches '>' lines
                    // to the last element read.
                    sb.AppendLine(elm.dump());
                    if (elm.Name.Length > 0)
                    {
                        sb.AppendLine("> " + elm.Name);
                    }
                }
                foreach (Scope scope in _scopeList)
                {
                    // Scopes without tracks are skipped, as is any scope whose Dump returns null.
                    if (scope.GetTracks().Count > 0)
                    {
                        string d = scope.Dump(elmList);
                        if (d != null)
                            sb.AppendLine(d);
                    }
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }

            // Hint items are stored as element indexes, so they match only while element order is
            // unchanged.
            if (hintType != -1)
                sb.AppendLine("h " + hintType + " " + hintItem1 + " " + hintItem2);

            return sb.ToString();
        }

        public void ReadDump(string text, bool retain)
        {
            ReadDump(new System.IO.StringReader(text), retain);
        }

        /// <summary>
        /// Loads dump text under the write lock. With retain false the circuit is replaced:
        /// settings reset to defaults, elements and scopes cleared, then rebuilt from the lines;
        /// with retain true the elements are appended, as paste does. A line that fails to parse is
        /// logged and skipped. Analysis is requested and scope listeners notified after the lock is
        /// released.
        /// </summary>
        public void ReadDump(System.IO.TextReader reader, bool retain)
        {
            bool scopesChanged = false;

            _listLock.EnterWriteLock();
            try
            {
                // Old elements keyed by their dump text; a line identical to an old element's dump
                // reuses that element and its state instead of constructing a new one. If two old
                // elements dump identically, only the later one can be reused.
                var oldElms = new Dictionary<string, CircuitElm>();
                var oldScopes = new List<Scope>(_scopeList);
                // Existing scopes are reused in order for 'o' lines when replacing; when
                // appending, starting at the end means none are reused.
                int nextOldScope = retain ? oldScopes.Count : 0;

                if (!retain)
                {
                    foreach (CircuitElm elm in elmList)
                        oldElms[elm.dump()] = elm;
                    elmList.Clear();
                    _scopeList.Clear();
                    _activeScope = null;
                    SetDefaults();
                }

                CircuitElm lastElm = null;
                var invariantCulture = CultureInfo.InvariantCulture;
                var currentCulture = CultureInfo.CurrentCulture;
                var culture = invariantCulture;

                // The tokenizer culture can switch to the current culture at the '$' line and then
                // applies to all later lines.
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    var st = new StringTokenizer(line, culture);
                    // Every branch ends with break, so each line is handled at most once; the loop
                    // only skips lines with no tokens.
                    while (st.hasMoreTokens())
                    {
                        string type = st.nextToken();
                        // Type tokens are a single-character tag or a decimal number; a tag's id
                        // is its character code.
                        int tint = type[0];
                        try
                        {
                            // Scope line. When replacing, an old scope object is taken in order
                            // and the rest of the line is not read; otherwise a new scope parses
                            // it. ActiveScope becomes the last scope either way.
                            if (tint == 'o' && _scopeList.Count < MaxScopes)
                            {
                                if (nextOldScope < oldScopes.Count)
                                {
                                    _scopeList.Add(oldScopes[nextOldScope]);
                                    nextOldScope++;
                                }
                                else
                                {
                                    var scope = new Scope();
                                    scope.ReadDump(st, elmList);
                                    if (InternalAddScope(scope))
                                        scopesChanged = true;
                                }
                                _activeScope = _scopeList.LastOrDefault();
                                break;
                            }
                            // Hint line: hint kind and two element indexes.
                            if (tint == 'h')
                            {
                                readHint(st);
                                break;
                            }
                            if (tint == '$')
                            {
                                // files saved with a comma decimal separator
                                if (currentCulture.NumberFormat.NumberDecimalSeparator != invariantCulture.NumberFormat.NumberDecimalSeparator &&
                                    line.IndexOf(currentCulture.NumberFormat.NumberDecimalSeparator) > 0)
                                {
                                    // Header written with a decimal separator other than '.',
                                    // detected when the current culture's separator appears in the
                                    // line: tokenize again in the current culture and skip the '$'
                                    // token again.
                                    culture = currentCulture;
                                    st = new StringTokenizer(line, culture);
                                    st.nextToken();
                                    Log.WriteLine("CIRCUIT FILE IS " + currentCulture.EnglishName);
                                }
                                ReadOptions(st);
                                break;
                            }
                            if (tint == '>')
                            {
                                // Names the preceding element; Substring(2) drops the '> ' prefix.
                                if (lastElm != null)
                                    lastElm.Name = line.Substring(2).Trim();
                                break;
                            }
                            // Lines with these tags are ignored by this loader.
                            if (tint == '%' || tint == '?' || tint == 'B')
                            {
                                break;
                            }
                            if (tint >= '0' && tint <= '9')
                                tint = int.Parse(type);

                            // Every element line starts with type, x1, y1, x2, y2 and flags; the
                            // rest of the tokenizer goes to the element's constructor.
                            int x1 = int.Parse(st.nextToken());
                            int y1 = int.Parse(st.nextToken());
                            int x2 = int.Parse(st.nextToken());
                            int y2 = int.Parse(st.nextToken());
                            int f = int.Parse(st.nextToken());

                            CircuitElm oldElm = null;
                            oldElms.TryGetValue(line, out oldElm);
                            if (oldElm != null)
                            {
                                oldElms.Remove(line);
                                lastElm = oldElm;
                            }
                            else
                            {
                                // An unknown id leaves a null slot or an index past the table; the
                                // resulting exception lands in the catch below and the line is
                                // skipped.
                                lastElm = ConstructElement(dumpTypes[tint], x1, y1, x2, y2, f, st);
                            }
                            // Reused elements are re-added and re-snapped too, since the list was
                            // cleared.
                            if (lastElm != null)
                                InternalAddElement(lastElm);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // One bad line does not stop the load; later lines are still read.
                            Log.Error(ex);
                            break;
                        }
                    }
                }

                // Old scopes left over after the 'o' lines were used up are no longer listened to.
                if (!retain)
                {
                    for (; nextOldScope < oldScopes.Count; nextOldScope++)
                    {
                        UnregisterScope(oldScopes[nextOldScope]);
                        scopesChanged = true;
                    }
                }

                // Old elements that were not reused are deleted.
                foreach (var kv in oldElms)
                    kv.Value.delete();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }

            // Analysis is requested after any load, even one that added nothing.
            SetNeedsAnalysis();

            if (scopesChanged)
                OnScopeListChanged();
        }

        /// <summary>
        /// Copy of an element made by dumping and re-parsing it; the copy is not added to the
        /// circuit.
        /// </summary>
        public CircuitElm Clone(CircuitElm elm)
        {
            string dump = elm.dump();
            CircuitElm clone = ReadElm(dump);
            clone.UpdatePoints();
            return clone;
        }

        /// <summary>
        /// Parses one element line without the fallbacks of ReadDump; an unknown type id throws.
        /// </summary>
        private CircuitElm ReadElm(string dump)
        {
            var st = new StringTokenizer(dump, CultureInfo.InvariantCulture);
            string type = st.nextToken();
            int tint = type[0];
            if (tint >= '0' && tint <= '9')
                tint = int.Parse(type);
            int x1 = st.nextInt();
            int y1 = st.nextInt();
            int x2 = st.nextInt();
            int y2 = st.nextInt();
            int f = st.nextInt();
            return ConstructElement(dumpTypes[tint], x1, y1, x2, y2, f, st);
        }

        private void readHint(StringTokenizer st)
        {
            hintType = st.nextInt();
            hintItem1 = st.nextInt();
            hintItem2 = st.nextInt();
        }

        /// <summary>
        /// Reads the '$' header after its tag. GridSize is set before the canvas size so the canvas
        /// rounds to the new grid. The time step is clamped into MinSimTimeStep..MaxSimTimeStep
        /// without passing through SimBandwidth, whose setter would need the lock the caller
        /// already holds. The trailing fields are optional: a header that ends early keeps the
        /// defaults for the rest.
        /// </summary>
        private void ReadOptions(StringTokenizer st)
        {
            int flags = st.nextInt();
            // Decoded with the same bits DumpCircuit writes, including the inverted ones.
            ShowDots = (flags & 1) == 1;
            IsEuroResistor = (flags & 2) == 2;
            ShowVoltage = (flags & 4) == 0;
            ShowPower = (flags & 8) == 8;
            ShowValues = (flags & 16) == 0;
            ShouldKeepConnected = (flags & 32) == 0;
            ShowElectronFlow = (flags & 64) != 0;
            ShouldAutoSetBandwidth = (flags & 128) == 0;
            GridSize = st.nextInt();

            SimTimeStep = st.nextDouble();
            if (SimTimeStep < MinSimTimeStep)
                SimTimeStep = MinSimTimeStep;
            if (SimTimeStep > MaxSimTimeStep)
                SimTimeStep = MaxSimTimeStep;

            // The fixed field DumpCircuit writes as 0 is read and discarded.
            st.nextDouble();
            CircuitElm.voltageRange = st.nextDouble();

            try
            {
                PowerBarValue = int.Parse(st.nextToken());
                ThemeName = st.nextToken();
                SetCanvasSize(st.nextDouble(), st.nextDouble());
                KeepInRealTime = st.nextToken() == "true";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rounds x to the nearest int, then to a grid multiple using the mask from the GridSize
        /// setter; with GridSize 32, 47.3 becomes 32 and 49 becomes 64.
        /// </summary>
        public int SnapGrid(float x)
        {
            return ((int)(x + 0.5f) + gridRound) & gridMask;
        }

        public CircuitPoint Snap(PointF pt)
        {
            return new CircuitPoint(SnapGrid(pt.X), SnapGrid(pt.Y));
        }

        /// <summary>
        /// Changes the passed point in place and returns it.
        /// </summary>
        public CircuitPoint Snap(CircuitPoint pt)
        {
            pt.X = SnapGrid(pt.X);
            pt.Y = SnapGrid(pt.Y);
            return pt;
        }

        /// <summary>
        /// Toggles a switch against the element list and requests analysis; a null switch is
        /// ignored. Takes no lock.
        /// </summary>
        public void DoSwitchDown(SwitchElm se)
        {
            if (se == null)
                return;
            se.toggle(elmList);
            SetNeedsAnalysis();
        }

        /// <summary>
        /// A touch finds posts and end points within half a grid cell.
        /// </summary>
        public Hit HitTest(PointF pt)
        {
            // With the default GridSize of 32 the radius is 16 pixels.
            return HitTest(pt, GridSize / 2);
        }

        /// <summary>
        /// Finds the closest target within radius in three passes by priority: posts of selected
        /// elements, posts of unselected elements, then the two end points of every element; a
        /// later pass runs only if earlier ones found nothing. If nothing is within radius, the
        /// first element whose bounding box contains the point is returned with no point or post.
        /// </summary>
        public Hit HitTest(PointF pt, float radius)
        {
            var hit = new Hit();

            _listLock.EnterReadLock();
            try
            {
                double bestDist = double.MaxValue;

                // Pass 0: posts of selected elements
                // Pass 1: posts of unselected elements
                // Pass 2: end points of all elements
                for (int pass = 0; pass <= 2 && !hit.Point.HasValue && !hit.Post.HasValue; pass++)
                {
                    foreach (CircuitElm elm in elmList)
                    {
                        if (pass == 0 && !elm.Selected)
                            continue;
                        if (pass == 1 && elm.Selected)
                            continue;

                        if (pass <= 1)
                        {
                            int numPosts = elm.getPostCount();
                            for (int i = 0; i < numPosts; i++)
                            {
                                var post = elm.getPost(i);
                                float dist = post.DistanceTo(pt);
                                if (dist < radius && dist < bestDist)
                                {
                                    hit.Element = elm;
                                    hit.Point = null;
                                    hit.Post = i;
                                    bestDist = dist;

                                    // A post that coincides with one of the element's end points
                                    // also reports that end point's index in Point.
                                    for (int j = 0; j < 2; j++)
                                    {
                                        if (elm.GetPoint(j).Equals(post))
                                            hit.Point = j;
                                    }
                                }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < 2; j++)
                            {
                                var p = elm.GetPoint(j);
                                float dist = p.DistanceTo(pt);
                                if (dist < radius && dist < bestDist)
                                {
                                    hit.Element = elm;
                                    hit.Point = j;
                                    hit.Post = null;
                                    bestDist = dist;
                                }
                            }
                        }
                    }
                }

                if (hit.Element == null)
                {
                    foreach (CircuitElm elm in elmList)
                    {
                        if (elm.boundingBox.Contains((int)pt.X, (int)pt.Y))
                        {
                            hit.Element = elm;
                            break;
                        }
                    }
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }

            return hit;
        }

        /// <summary>
        /// True when the segment overlaps the straight line between the posts of any two-post
        /// element.
        /// </summary>
        public bool LineSegmentOverlapsElement(CircuitPoint p0, CircuitPoint p1)
        {
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                {
                    if (elm.getPostCount() == 2)
                    {
                        var a = elm.getPost(0);
                        var b = elm.getPost(1);
                        if (LineSegment.SegmentsOverlap(p0, p1, a, b))
                            return true;
                    }
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }
            return false;
        }

        /// <summary>
        /// Cuts every wire passing within one pixel of pt into two wires meeting at pt, so that pt
        /// becomes a shared end where nodes are matched by position.
        /// </summary>
        public void SplitWiresContainingPoint(CircuitPoint pt)
        {
            var newWires = new List<WireElm>();

            _listLock.EnterWriteLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                {
                    if (!(elm is WireElm))
                        continue;

                    var p0 = elm.getPost(0);
                    var p1 = elm.getPost(1);

                    // Zero-length wires and wires already ending at pt need no split.
                    if (p0.X == p1.X && p0.Y == p1.Y)
                        continue;
                    if (p0.X == pt.X && p0.Y == pt.Y)
                        continue;
                    if (p1.X == pt.X && p1.Y == pt.Y)
                        continue;

                    // The existing wire keeps its first end and now stops at pt; the new wire
                    // covers pt to the old second end.
                    var closest = pt.ClosestPointOnLineSegment(p0, p1);
                    double dist = closest.DistanceTo(pt);
                    if (dist < 1)
                    {
                        elm.SetPoints(p0.X, p0.Y, pt.X, pt.Y);
                        var wire = ConstructWire(pt.X, pt.Y, p1.X, p1.Y);
                        newWires.Add(wire);
                    }
                }

                // New wires are added after the loop because adding to elmList during the foreach
                // would invalidate the enumerator.
                foreach (var wire in newWires)
                    InternalAddElement(wire);
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// First pair of posts of the two elements at the same point, or null if none touch.
        /// </summary>
        private SimpleConnection GetTouchingPost(CircuitElm element, CircuitElm other)
        {
            for (int i = 0; i < element.getPostCount(); i++)
            {
                for (int j = 0; j < other.getPostCount(); j++)
                {
                    if (element.getPost(i).Equals(other.getPost(j)))
                    {
                        return new SimpleConnection
                        {
                            Element = element,
                            Post = i,
                            OtherElement = other,
                            OtherPost = j,
                            Point = element.getPost(i),
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Which post of other, if any, lies on post ePost of element.
        /// </summary>
        private PostRef GetTouchingPost(CircuitElm element, int ePost, CircuitElm other)
        {
            for (int j = 0; j < other.getPostCount(); j++)
            {
                if (element.getPost(ePost).Equals(other.getPost(j)))
                    return new PostRef(other, j);
            }
            return null;
        }

        public void AddTestNode(CircuitPoint pt)
        {
            _testNodes.Add(pt);
        }

        public void ClearTestNodes()
        {
            _testNodes.Clear();
        }

        public bool PointInBounds(CircuitPoint pt)
        {
            return PointInBounds(pt.X, pt.Y);
        }

        /// <summary>
        /// Rectangle starting one margin in from the corner, with the full canvas size.
        /// </summary>
        public Rectangle PointBoundary
        {
            get
            {
                return new Rectangle(MarginSize, MarginSize, CanvasSizeInPixels.Width, CanvasSizeInPixels.Height);
            }
        }

        /// <summary>
        /// Inclusive test against the canvas shrunk by one margin on every side: with GridSize 32
        /// on a 1024-pixel canvas, x from 32 to 992.
        /// </summary>
        public bool PointInBounds(int x, int y)
        {
            return x >= MarginSize && x <= CanvasSizeInPixels.Width - MarginSize &&
                y >= MarginSize && y <= CanvasSizeInPixels.Height - MarginSize;
        }

        /// <summary>
        /// Follow-up drag of an element's point after MovePointTo: moves the point and, if
        /// MovePointTo recorded routes, starts each from its post's new position, removes the
        /// previous auto-routed wires and routes again. Wires through the new point are then split.
        /// </summary>
        public void ContinueMovePointTo(CircuitElm element, int point, int newX, int newY)
        {
            element.MovePointTo(point, newX, newY);

            if (_postsKeepConnected != null)
            {
                _listLock.EnterWriteLock();
                try
                {
                    int numPosts = element.getPostCount();
                    var posts = new CircuitPoint[numPosts];
                    for (int i = 0; i < numPosts; i++)
                        posts[i] = element.getPost(i);

                    foreach (var pkc in _postsKeepConnected)
                    {
                        var ar = pkc.AutoRoute;
                        ar.FromPoint = posts[pkc.Post.Post];
                    }

                    DeleteAutoRouted();
                    PerformAutoRoutes(_postsKeepConnected.Select(x => x.AutoRoute));
                }
                finally
                {
                    _listLock.ExitWriteLock();
                }
            }

            SplitWiresContainingPoint(element.GetPoint(point));
        }

        /// <summary>
        /// Starts a point drag. With keep-connected on, the connections of every post are recorded
        /// before the move; afterwards the wires along those paths are marked auto-routed and
        /// replaced by routes from the new post positions. Zero-length elements are removed and
        /// analysis requested; wires through the new point are split once the write lock is
        /// released, since SplitWiresContainingPoint takes it again.
        /// </summary>
        public void MovePointTo(CircuitElm element, int point, int newX, int newY)
        {
            _listLock.EnterWriteLock();
            try
            {
                if (ShouldKeepConnected)
                {
                    int numPosts = element.getPostCount();
                    var connections = new Connections[numPosts];
                    for (int i = 0; i < numPosts; i++)
                        connections[i] = FindConnections(element, i, false, false);

                    element.MovePointTo(point, newX, newY);

                    // Rebuilt on every MovePointTo; ContinueMovePointTo reuses it for later steps.
                    _postsKeepConnected = new List<PostKeepConnected>();

                    if (element is WireElm)
                    {
                        // For a dragged wire only the dragged end keeps its paths.
                        var conns = connections[point];
                        var post = element.getPost(point);
                        foreach (var path in conns.Paths)
                        {
                            var pkc = new PostKeepConnected
                            {
                                Post = new PostRef(element, point),
                                AutoRoute = new AutoRoute(path, post),
                            };
                            _postsKeepConnected.Add(pkc);
                            foreach (var node in path.Nodes)
                            {
                                if (node.Element is WireElm)
                                    MarkAsAutoRouted((WireElm)node.Element, pkc.AutoRoute);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < numPosts; i++)
                        {
                            var post = element.getPost(i);
                            var conns = connections[i];
                            if (conns.Paths.Count == 0)
                                continue;
                            foreach (var path in conns.Paths)
                            {
                                // Paths that reach another element directly, with no wire, are not
                                // rerouted.
                                if (!path.IsWirePath)
                                    continue;
                                var ar = new AutoRoute(path, post);
                                _postsKeepConnected.Add(new PostKeepConnected
                                {
                                    Post = new PostRef(element, i),
                                    AutoRoute = ar,
                                });
                                foreach (var node in path.Nodes)
                                {
                                    if (node.Element is WireElm)
                                        MarkAsAutoRouted((WireElm)node.Element, ar);
                                }
                            }
                        }
                    }

                    // Auto-routed wires, including those just marked, are removed and the routes
                    // emitted again from the new post positions.
                    DeleteAutoRouted();
                    PerformAutoRoutes(_postsKeepConnected.Select(x => x.AutoRoute));
                }
                else
                {
                    element.MovePointTo(point, newX, newY);
                }

                // A drag can collapse an element to zero length; such elements are removed.
                RemoveZeroLengthElements();
                SetNeedsAnalysis();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }

            SplitWiresContainingPoint(element.GetPoint(point));
        }

        /// <summary>
        /// Marks a wire for replacement by the route. If permanent scope tracks use it, the first
        /// such wire's tracks are kept on the route for reattaching to the new wiring, and the wire
        /// leaves the scopes. Throws on a null route.
        /// </summary>
        private void MarkAsAutoRouted(WireElm w, AutoRoute ar)
        {
            if (ar == null)
                throw new ArgumentNullException("ar");

            w.IsAutoRouted = true;

            var tracks = GetPermanentScopeTracksUsingElement(w);
            if (tracks.Count > 0)
            {
                if (ar.PreserveScopeRefs == null)
                    ar.PreserveScopeRefs = tracks;
                RemoveFromScopes(w);
            }
        }

        /// <summary>
        /// Clears the highlight and removes the element from every scope.
        /// </summary>
        private void RemoveFromScopes(CircuitElm elm)
        {
            elm.HighlightColor = null;
            foreach (var scope in _scopeList)
                scope.RemoveElement(elm);
        }

        private bool IsScoped(CircuitElm elm)
        {
            var tracks = GetPermanentScopeTracksUsingElement(elm);
            return tracks.Count > 0;
        }

        /// <summary>
        /// Only tracks with the Permanent retention policy count; others are ignored for
        /// highlighting and preserving.
        /// </summary>
        private List<ScopeTrack> GetPermanentScopeTracksUsingElement(CircuitElm elm)
        {
            var result = new List<ScopeTrack>();
            foreach (var scope in _scopeList)
            {
                var refs = scope.GetElementRefs(elm);
                if (refs.Count > 0)
                {
                    foreach (var track in refs)
                    {
                        if (track.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent)
                            result.Add(track);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A move by (dx, dy) is allowed unless the element's shifted box overlaps the box of an
        /// unselected, non-wire element without any of its shifted posts landing on one of that
        /// element's posts.
        /// </summary>
        private bool AllowMoveSelected(CircuitElm elm, int dx, int dy)
        {
            var newBox = elm.boundingBox;
            newBox.Offset(dx, dy);

            var newPosts = new CircuitPoint[elm.getPostCount()];
            for (int i = 0; i < newPosts.Length; i++)
                newPosts[i] = elm.getPost(i).Moved(dx, dy);

            foreach (CircuitElm other in elmList)
            {
                // Moving elements travel together and wires are rerouted, so neither is checked.
                if (other == elm || other.Selected || other.SelectedIndirectly || other is WireElm)
                    continue;

                var otherBox = other.boundingBox;
                if (!otherBox.IntersectsWith(newBox))
                    continue;

                // Overlapping is allowed only when the elements connect
                bool connected = false;
                for (int i = 0; !connected && i < other.getPostCount(); i++)
                {
                    var otherPost = other.getPost(i);
                    for (int j = 0; !connected && j < newPosts.Length; j++)
                        connected = otherPost.Equals(newPosts[j]);
                }
                if (!connected)
                    return false;
            }
            return true;
        }

        public List<CircuitElm> GhostElements { get; private set; }

        public PointF GhostElementsOffset { get; private set; }

        /// <summary>
        /// Moves the selection by (dx, dy) during an edit. If any selected element may not move,
        /// nothing moves and the selection with the refused offset is exposed through GhostElements
        /// and GhostElementsOffset. Otherwise selected and indirectly selected elements move, and
        /// auto-routed wires are replaced by fresh routes.
        /// </summary>
        public void MoveSelected(int dx, int dy)
        {
            _listLock.EnterWriteLock();
            try
            {
                // BeginEdit resets the counter, so only the first move of an edit zeroes the
                // totals and gathers keep-connected data.
                _moveNumber++;
                if (_moveNumber == 1)
                {
                    _moveDx = 0;
                    _moveDy = 0;
                }

                if (ShouldKeepConnected && _moveNumber == 1)
                    FindKeepConnected();

                foreach (CircuitElm elm in elmList)
                {
                    if (elm.Selected && !AllowMoveSelected(elm, dx, dy))
                    {
                        GhostElements = elmList.Where(e => e.Selected).ToList();
                        GhostElementsOffset = new PointF(dx, dy);
                        return;
                    }
                }

                // A successful move clears any earlier ghost.
                GhostElements = null;

                foreach (CircuitElm elm in elmList)
                {
                    // Indirectly selected wires are those on paths ending at another selected
                    // element; they move rigidly with the selection.
                    if (elm.Selected || elm.SelectedIndirectly)
                        elm.Move(dx, dy);
                }

                _moveDx += dx;
                _moveDy += dy;

                // Routes are rebuilt after each step from the accumulated positions.
                if (ShouldKeepConnected)
                {
                    DeleteAutoRouted();
                    KeepConnectedAfterMove(dx, dy);
                }

                SetNeedsAnalysis();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Shifts each route's start by this step's offset and routes in two orders, shortest first
        /// and longest first, keeping the cheaper. Each trial deletes the wires of the previous
        /// one; the winner is routed once more at the end.
        /// </summary>
        private void KeepConnectedAfterMove(int dx, int dy)
        {
            if (_selKeepConnectedAutoRoutes == null || _selKeepConnectedAutoRoutes.Count == 0)
                return;

            var autoRoutes = _selKeepConnectedAutoRoutes;
            foreach (var ar in autoRoutes)
                ar.MoveFromPoint(dx, dy);

            // Try a few route orders and keep the cheapest
            const int numTries = 2;
            var costs = new double[numTries];
            var orders = new List<AutoRoute>[numTries];
            int bestTry = -1;
            double bestCost = 0;

            for (int t = 0; t < numTries; t++)
            {
                // Each trial orders a fresh copy of the same routes.
                orders[t] = new List<AutoRoute>(autoRoutes);
                if (t == 0)
                    orders[t].Sort(new AutoRouteComparer());
                else if (t == 1)
                    orders[t].Sort(new AutoRouteComparer { Reverse = true });

                DeleteAutoRouted();
                double cost = PerformAutoRoutes(orders[t]);
                costs[t] = cost;
                if (bestTry < 0 || cost < bestCost)
                {
                    bestTry = t;
                    bestCost = cost;
                }
            }

            DeleteAutoRouted();
            PerformAutoRoutes(orders[bestTry]);
        }

        /// <summary>
        /// Runs A* for each route in order. The element list given to each search already holds
        /// wires emitted for earlier routes, so the order can change the result. A route with no
        /// path becomes a single straight wire. Returns the summed cost.
        /// </summary>
        private double PerformAutoRoutes(IEnumerable<AutoRoute> autoRoutes)
        {
            double totalCost = 0;
            foreach (var ar in autoRoutes)
            {
                var astar = new Astar(this, elmList, ar.InitialDir, ar.FinalDir);
                ClearTestNodes();
                double cost = 0;
                var path = astar.Run(ar.FromPoint, ar.ToPoint, out cost);
                totalCost += cost;
                if (path != null)
                    EmitAutoRoute(path, ar);
                else
                    EmitAutoRoute(ar.FromPoint, ar.ToPoint, ar);
            }
            return totalCost;
        }

        /// <summary>
        /// Emits one auto-routed wire per consecutive pair of points and puts the preserved name,
        /// display flags and scope tracks on the longest segment only.
        /// </summary>
        private void EmitAutoRoute(List<CircuitPoint> pts, AutoRoute ar)
        {
            bool haveLongest = false;
            double longestLength = 0;
            WireElm longest = null;

            for (int i = 0; i < pts.Count - 1; i++)
            {
                var wire = EmitAutoRoute(pts[i], pts[i + 1], null);
                double length = wire.point1.DistanceTo(wire.point2);
                if (!haveLongest || length > longestLength)
                {
                    longestLength = length;
                    longest = wire;
                    haveLongest = true;
                }
            }

            // The preserved attributes go on the longest segment
            if (longest != null && ar != null)
                ApplyPreservedAutoRouteWireAttributes(longest, ar);
        }

        /// <summary>
        /// Restores the name only when one was saved; the show flags are copied in every case.
        /// Scope tracks whose expression is a ScopeValueRef are re-added as permanent tracks on
        /// this wire, which takes the track colour.
        /// </summary>
        private void ApplyPreservedAutoRouteWireAttributes(WireElm wire, AutoRoute ar)
        {
            if (!string.IsNullOrEmpty(ar.PreserveName))
                wire.Name = ar.PreserveName;
            wire.ShowsCurrent = ar.PreserveShowsCurrent;
            wire.ShowsVoltage = ar.PreserveShowsVoltage;

            if (ar.PreserveScopeRefs != null)
            {
                foreach (var track in ar.PreserveScopeRefs)
                {
                    var valueRef = track.Expression as ScopeValueRef;
                    if (valueRef != null)
                    {
                        track.Scope.AddTrack(wire, valueRef.ValueIndex, track.Color, ScopeTrackRetentionPolicy.Permanent);
                        wire.HighlightColor = track.Color;
                    }
                }
            }
        }

        /// <summary>
        /// First post in list order exactly at pt, or null.
        /// </summary>
        private PostRef FindPost(CircuitPoint pt)
        {
            foreach (CircuitElm elm in elmList)
            {
                for (int i = 0; i < elm.getPostCount(); i++)
                {
                    var post = elm.getPost(i);
                    if (post.Equals(pt))
                        return new PostRef(elm, i);
                }
            }
            return null;
        }

        /// <summary>
        /// Routes a user-drawn path from its first to its last point. Without a route a straight
        /// wire is used. With commit the new wires stop being auto-routed, after the write lock is
        /// released, since CommitAutoRouted takes the read lock.
        /// </summary>
        public void AutoRoutePath(List<CircuitPoint> path, bool commit)
        {
            _listLock.EnterWriteLock();
            try
            {
                ClearTestNodes();
                DeleteAutoRouted();

                // Default start direction points from the first to the last point; a non-wire post
                // at either end overrides it with that post's direction, negated at the end.
                int initialDir = path[0].DirectionTo(path[path.Count - 1]);
                int finalDir = 0;

                var from = path[0];
                var to = path[path.Count - 1];

                var fromPost = FindPost(from);
                var toPost = FindPost(to);

                if (fromPost != null && !(fromPost.Element is WireElm))
                    initialDir = fromPost.Element.GetPostDirection(fromPost.Post);
                if (toPost != null && !(toPost.Element is WireElm))
                    finalDir = -toPost.Element.GetPostDirection(toPost.Post);

                var astar = new Astar(this, elmList, initialDir, finalDir);
                double cost = 0;
                var route = astar.Run(from, to, out cost);
                if (route != null)
                {
                    for (int i = 0; i < route.Count - 1; i++)
                        EmitAutoRoute(route[i], route[i + 1], null);
                }
                else
                {
                    EmitAutoRoute(path[0], path[path.Count - 1], null);
                }
            }
            finally
            {
                _listLock.ExitWriteLock();
            }

            if (commit)
                CommitAutoRouted();
        }

        /// <summary>
        /// Adds one wire flagged auto-routed, so the next DeleteAutoRouted removes it unless
        /// CommitAutoRouted runs first.
        /// </summary>
        private WireElm EmitAutoRoute(CircuitPoint fp, CircuitPoint tp, AutoRoute ar)
        {
            var wire = ConstructWire(fp.X, fp.Y, tp.X, tp.Y);
            wire.IsAutoRouted = true;
            if (ar != null)
                ApplyPreservedAutoRouteWireAttributes(wire, ar);
            InternalAddElement(wire);
            return wire;
        }

        /// <summary>
        /// Locked wrapper around the private DeleteAutoRouted.
        /// </summary>
        public void DeleteAutoRouted(bool pub)
        {
            _listLock.EnterWriteLock();
            try
            {
                DeleteAutoRouted();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Caller holds the write lock. Every auto-routed wire is removed from the scopes and
        /// deleted, and elmList is replaced by a new list of the remaining elements.
        /// </summary>
        private void DeleteAutoRouted()
        {
            var keep = new List<CircuitElm>();
            var scopes = _scopeList.ToList();
            foreach (CircuitElm elm in elmList)
            {
                if (elm is WireElm && ((WireElm)elm).IsAutoRouted)
                {
                    foreach (var scope in scopes)
                        scope.RemoveElement(elm);
                    elm.delete();
                }
                else
                {
                    keep.Add(elm);
                }
            }
            // A new list is assigned, so code still holding the old list object keeps seeing the
            // deleted wires.
            elmList = keep;
        }

        /// <summary>
        /// Turns every auto-routed wire into an ordinary one. Takes the read lock, so callers
        /// release the write lock first.
        /// </summary>
        private void CommitAutoRouted()
        {
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                {
                    if (elm is WireElm)
                        ((WireElm)elm).IsAutoRouted = false;
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Prepares keep-connected moving. Connections are collected from each selected post toward
        /// unselected elements. Remaining paths become routes: wire paths have their wires marked
        /// auto-routed and route from the post along the path; direct contacts route from the post
        /// to the touching point.
        /// </summary>
        private void FindKeepConnected()
        {
            foreach (CircuitElm elm in elmList)
                elm.SelectedIndirectly = false;

            _selKeepConnected = new Dictionary<PostRef, Connections>();
            FindKeepConnectedPass(1);

            // Wire paths that end on selected elements move along with the selection
            foreach (var conns in _selKeepConnected.Values)
            {
                // Paths whose far end rests on a selected element move with the selection instead
                // of being rerouted.
                var movingPaths = new List<ConnectionPath>();
                foreach (var path in conns.Paths)
                {
                    if (!path.IsWirePath)
                        continue;
                    var last = path.LastPoint;
                    foreach (CircuitElm elm in elmList)
                    {
                        if (elm.Selected && elm.PostTouchesPoint(last))
                            movingPaths.Add(path);
                    }
                }
                // Removed after the scan, because removing inside the foreach over conns.Paths
                // would break its enumeration.
                foreach (var path in movingPaths)
                {
                    conns.Paths.Remove(path);
                    foreach (var node in path.Nodes)
                        node.Element.SelectedIndirectly = true;
                }
            }

            var autoRoutes = new List<AutoRoute>();
            foreach (var conns in _selKeepConnected.Values)
            {
                foreach (var path in conns.Paths)
                {
                    var start = path.FirstPoint.Moved(0, 0);
                    AutoRoute ar = null;
                    if (path.IsWirePath)
                    {
                        ar = new AutoRoute(path, start);
                        foreach (var node in path.Nodes)
                        {
                            if (node.Element is WireElm)
                                MarkAsAutoRouted((WireElm)node.Element, ar);
                        }
                    }
                    else
                    {
                        ar = new AutoRoute(path, start, path.LastPoint);
                    }
                    // Start direction comes from the selected post; end direction is the negated
                    // direction of the stop post, or 0 when the path ends at a junction or dead
                    // end.
                    ar.InitialDir = conns.Start.Direction;
                    ar.FinalDir = 0;
                    if (path.Stop != null)
                        ar.FinalDir = -path.Stop.Direction;
                    autoRoutes.Add(ar);
                }
            }
            _selKeepConnectedAutoRoutes = autoRoutes;
        }

        /// <summary>
        /// Collects connections for every selected or indirectly selected post, skipping the
        /// element itself and other moving elements.
        /// </summary>
        private void FindKeepConnectedPass(int pass)
        {
            foreach (CircuitElm elm in elmList)
            {
                if (!elm.Selected && !elm.SelectedIndirectly)
                    continue;
                for (int i = 0; i < elm.getPostCount(); i++)
                {
                    var conns = FindConnections(elm, i, true, true);
                    _selKeepConnected[conns.Start] = conns;
                }
            }
        }

        /// <summary>
        /// Builds paths from one post: each element touching the post starts a path, and wire paths
        /// are followed from the far end of each wire. A junction of more than one next element
        /// ends the path without adding them; a single non-wire element ends it as the path's Stop;
        /// no next element ends it as a dead end.
        /// </summary>
        private Connections FindConnections(CircuitElm selElem, int post, bool ignoreElement, bool ignoreSelected)
        {
            var start = new PostRef(selElem, post);
            var conns = new Connections(start);

            foreach (CircuitElm elm in elmList)
            {
                if (ignoreElement && elm == selElem)
                    continue;
                if (ignoreSelected && (elm.Selected || elm.SelectedIndirectly))
                    continue;
                var touching = GetTouchingPost(selElem, post, elm);
                if (touching != null)
                    conns.Paths.Add(new ConnectionPath(touching));
            }

            // Follow the wires
            foreach (var path in conns.Paths)
            {
                // numFound starts at 1 so the loop runs while the path ends on a wire and each
                // step found exactly one continuation.
                int numFound = 1;
                while (numFound > 0 && path.Last.Element is WireElm)
                {
                    var wire = path.Last.Element;
                    int wirePost = path.Last.Post;
                    numFound = 0;
                    foreach (CircuitElm elm in elmList)
                    {
                        if (elm == wire)
                            continue;
                        if (ignoreSelected && (elm.Selected || elm.SelectedIndirectly))
                            continue;
                        // Looks from the wire's other end: entering at post 0 means continuing
                        // from post 1.
                        var next = GetTouchingPost(wire, wirePost != 0 ? 0 : 1, elm);
                        if (next != null)
                        {
                            path.Nodes.Add(next);
                            numFound++;
                        }
                    }
                    if (numFound > 1)
                    {
                        // A junction ends the path
                        path.Nodes.RemoveRange(path.Nodes.Count - numFound, numFound);
                        numFound = 0;
                    }
                    else if (numFound == 1 && !(path.Last.Element is WireElm))
                    {
                        // The non-wire element becomes the path's Stop and is removed from Nodes,
                        // so Nodes ends with the last wire.
                        path.Stop = path.Last;
                        path.Nodes.RemoveAt(path.Nodes.Count - 1);
                        numFound = 0;
                    }
                }
            }

            return conns;
        }

        /// <summary>
        /// Tidies wiring under the write lock: drops zero-length elements, splits wires at every
        /// post lying on them, drops zero-length pieces the splits leave, then merges collinear
        /// wires.
        /// </summary>
        public void CleanupWiring()
        {
            _listLock.EnterWriteLock();
            try
            {
                RemoveZeroLengthElements();
                SplitWiresOverPosts();
                RemoveZeroLengthElements();
                MergeColinearWires();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift elements not yet visited. An element is zero
        /// length when both its points coincide.
        /// </summary>
        private void RemoveZeroLengthElements()
        {
            for (int i = elmList.Count - 1; i >= 0; i--)
            {
                CircuitElm elm = elmList[i];
                if (elm.x == elm.x2 && elm.y == elm.y2)
                {
                    elm.delete();
                    elmList.RemoveAt(i);
                }
            }
            SetNeedsAnalysis();
        }

        private List<WireElm> GetWires()
        {
            var wires = new List<WireElm>();
            foreach (CircuitElm elm in elmList)
            {
                var wire = elm as WireElm;
                if (wire != null)
                    wires.Add(wire);
            }
            return wires;
        }

        private List<CircuitElm> GetNonWires()
        {
            var nonWires = new List<CircuitElm>();
            foreach (CircuitElm elm in elmList)
            {
                var wire = elm as WireElm;
                if (wire == null)
                    nonWires.Add(elm);
            }
            return nonWires;
        }

        private void SplitWiresOverPosts()
        {
            var nonWires = GetNonWires();
            foreach (var elm in nonWires)
                SplitWiresOverPosts(elm);
        }

        /// <summary>
        /// Splits each wire that contains one of e's posts: the wire now starts at the post and a
        /// new wire covers the old start to the post. New wires join the list being scanned, so
        /// they too are split at e's later posts. Returns both pieces of every split.
        /// </summary>
        private List<WireElm> SplitWiresOverPosts(CircuitElm e)
        {
            var splitWires = new List<WireElm>();
            var wires = GetWires();
            for (int i = 0; i < wires.Count; i++)
            {
                var wire = wires[i];
                for (int j = 0; j < e.getPostCount(); j++)
                {
                    var post = e.getPost(j);
                    if (wire.ContainsPoint(post))
                    {
                        splitWires.Add(wire);
                        var p0 = wire.GetPoint(0);
                        wire.SetPoint(0, post);
                        var newWire = ConstructWire(p0.X, p0.Y, post.X, post.Y);
                        InternalAddElement(newWire);
                        wires.Add(newWire);
                        splitWires.Add(newWire);
                    }
                }
            }
            return splitWires;
        }

        /// <summary>
        /// Joins an element placed over wiring: wires with exactly the element's two points, in
        /// either direction, are deleted; wires are split at its posts; split pieces running
        /// between two of its posts are deleted. Deleted elements are filtered out after each step.
        /// </summary>
        public void MergeElementIntoWires(CircuitElm e)
        {
            _listLock.EnterWriteLock();
            try
            {
                // Remove wires lying exactly where the element is
                foreach (CircuitElm elm in elmList)
                {
                    if (elm is WireElm && elm != e)
                    {
                        if ((elm.point1.Equals(e.point1) && elm.point2.Equals(e.point2)) ||
                            (elm.point1.Equals(e.point2) && elm.point2.Equals(e.point1)))
                        {
                            if (!elm.Deleted)
                                elm.delete();
                        }
                    }
                }
                elmList = elmList.Where(x => !x.Deleted).ToList();

                var splitWires = SplitWiresOverPosts(e);
                foreach (var wire in splitWires)
                {
                    if (e.PostTouchesPoint(wire.point1) && e.PostTouchesPoint(wire.point2) && !wire.Deleted)
                        wire.delete();
                }
                elmList = elmList.Where(x => !x.Deleted).ToList();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// First wire containing pt, wrapped in a WireSplit, or null.
        /// </summary>
        private WireSplit FindWireToSplit(CircuitPoint pt)
        {
            foreach (CircuitElm elm in elmList)
            {
                var wire = elm as WireElm;
                if (wire != null && wire.ContainsPoint(pt))
                    return new WireSplit { Wire = wire };
            }
            return null;
        }

        /// <summary>
        /// Repeats until no merge is possible: finds two touching, parallel wires whose shared
        /// point holds exactly two posts, stretches the first over the second's far end and deletes
        /// one. The wire with permanent scope tracks survives with the merged end points; otherwise
        /// the second is deleted. Each merge rescans the whole list.
        /// </summary>
        private void MergeColinearWires()
        {
            bool merged = true;
            while (merged)
            {
                merged = false;
                SimpleConnection conn = null;

                foreach (CircuitElm e1 in elmList)
                {
                    if (conn != null)
                        break;
                    var w1 = e1 as WireElm;
                    if (w1 == null)
                        continue;
                    foreach (CircuitElm e2 in elmList)
                    {
                        if (conn != null)
                            break;
                        var w2 = e2 as WireElm;
                        if (w2 == null || w1 == w2)
                            continue;
                        var touching = GetTouchingPost(w1, w2);
                        if (touching == null)
                            continue;
                        bool parallel = LineSegment.LinesAreParallel(w1.getPost(0), w1.getPost(1), w2.getPost(0), w2.getPost(1));
                        if (parallel)
                        {
                            int valence = GetValence(touching.Point);
                            if (valence == 2)
                                conn = touching;
                        }
                    }
                }

                if (conn != null)
                {
                    var a = conn.Element;
                    var b = conn.OtherElement;
                    a.Selected = false;
                    b.Selected = false;

                    // b's end that is not at the shared point.
                    int otherEnd = conn.OtherPost != 0 ? 0 : 1;
                    a.SetPoint(conn.Post, b.GetPoint(otherEnd));
                    var p1 = a.point1;
                    var p2 = a.point2;

                    // Keep the wire that is on a scope
                    if (IsScoped(a))
                    {
                        // a survives with the merged end points; b leaves the scopes before
                        // deletion.
                        RemoveFromScopes(b);
                        b.delete();
                        elmList.Remove(b);
                    }
                    else if (IsScoped(b))
                    {
                        // b takes the merged end points so its scope tracks stay on the surviving
                        // wire.
                        b.SetPoints(p1, p2);
                        RemoveFromScopes(a);
                        a.delete();
                        elmList.Remove(a);
                    }
                    else
                    {
                        RemoveFromScopes(b);
                        b.delete();
                        elmList.Remove(b);
                    }
                    merged = true;
                }
            }
        }

        /// <summary>
        /// Number of posts of all elements located exactly at pt.
        /// </summary>
        private int GetValence(CircuitPoint pt)
        {
            int valence = 0;
            foreach (CircuitElm elm in elmList)
            {
                for (int i = 0; i < elm.getPostCount(); i++)
                {
                    var p = elm.getPost(i);
                    if (p.X == pt.X && p.Y == pt.Y)
                        valence++;
                }
            }
            return valence;
        }

        /// <summary>
        /// Names other than White, Black and Paper leave the theme unchanged.
        /// </summary>
        public string ThemeName
        {
            get
            {
                return Theme.Name;
            }
            set
            {
                if (value == "White")
                {
                    Theme = new WhiteTheme();
                    return;
                }
                if (value == "Black")
                {
                    Theme = new BlackTheme();
                    return;
                }
                if (value == "Paper")
                {
                    Theme = new PaperTheme();
                }
            }
        }

        /// <summary>
        /// Rounds both sizes up to grid multiples, caps them at MaxCanvasSize, then raises them to
        /// cover the snapped circuit bounds and MinCanvasSize; the bound check comes last, so a
        /// large circuit can exceed MaxCanvasSize. With GridSize 32, 1000 becomes 1024.
        /// </summary>
        public void SetCanvasSize(double width, double height)
        {
            int w = (int)Math.Ceiling(width / GridSize) * GridSize;
            int h = (int)Math.Ceiling(height / GridSize) * GridSize;

            // Snapped right and bottom edges of the circuit from the last analysis.
            int minW = Math.Max(MinCanvasSize, SnapGrid(CircuitBoundingBox.Right));
            int minH = Math.Max(MinCanvasSize, SnapGrid(CircuitBoundingBox.Bottom));

            w = Math.Min(w, MaxCanvasSize);
            h = Math.Min(h, MaxCanvasSize);
            w = Math.Max(w, minW);
            h = Math.Max(h, minH);

            // Sizes of four margins or less are ignored, and an unchanged size raises no event.
            if (w > 4 * MarginSize && h > 4 * MarginSize)
            {
                if (w != CanvasSizeInPixels.Width || h != CanvasSizeInPixels.Height)
                {
                    CanvasSizeInPixels = new Size(w, h);
                    var handler = OnCanvasSizeChanged;
                    if (handler != null)
                        handler();
                }
            }
        }

        /// <summary>
        /// The heading of the circuit's settings: the circuit's name.
        /// </summary>
        public override string ToString()
        {
            return _repo.Name;
        }

        public IEnumerable<EditInfo> EditValues
        {
            get
            {
                return GetEditValues(true);
            }
        }

        /// <summary>
        /// Yields the settings in display order. Each ValueIndex is the code SetEditValue switches
        /// on: 0 voltage colour, 1 theme, 2 width, 3 height, 4 folder, 5 bandwidth, 7 current dots,
        /// 8 name, 9 autowire, 10 IEC symbols, 11 automatic bandwidth.
        /// </summary>
        public IEnumerable<EditInfo> GetEditValues(bool includeNameAndFolder)
        {
            EditInfo ei = null;

            if (includeNameAndFolder)
            {
                ei = new EditInfo("Name");
                ei.textf = new TextField(_repo.Name);
                ei.ValueIndex = 8;
                ei.Section = "Folder";
                ei.SetDimensionless();
                ei.Circuit = this;
                yield return ei;

                ei = new EditInfo("Folder");
                ei.Choice = new Choice();
                foreach (string folder in _repo.Folders)
                    ei.Choice.Add(folder);
                ei.Choice.SelectedItem = _repo.Folder;
                ei.Choice.CanAdd = true;
                ei.Section = "Folder";
                ei.ValueIndex = 4;
                ei.Circuit = this;
                yield return ei;
            }

            ei = new EditInfo("Sim Bandwidth (Hz)", SimBandwidth);
            ei.ValueIndex = 5;
            ei.Section = "Sim";
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Automatic Sim Bandwidth", ShouldAutoSetBandwidth);
            ei.ValueIndex = 11;
            ei.Section = "Sim";
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Voltage Color", ShowVoltage);
            ei.Section = "Appearance";
            ei.ValueIndex = 0;
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Current Dots");
            ei.Section = "Appearance";
            ei.ValueIndex = 7;
            ei.Circuit = this;
            ei.Choice = new Choice(new string[] { "Off", "Conventional Flow", "Electron Flow" });
            // A three-way choice encodes two flags: 0 dots off, 1 conventional flow, 2 electron
            // flow.
            ei.Choice.SelectedIndex = !ShowDots ? 0 : (ShowElectronFlow ? 2 : 1);
            yield return ei;

            ei = new EditInfo("Theme");
            ei.Section = "Appearance";
            ei.Choice = new Choice();
            ei.Choice.Add("White");
            ei.Choice.Add("Black");
            ei.Choice.Add("Paper");
            ei.Choice.SelectedItem = ThemeName;
            ei.ValueIndex = 1;
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Use IEC Symbols", IsEuroResistor);
            ei.Section = "Appearance";
            ei.ValueIndex = 10;
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Width", CanvasSizeInPixels.Width, MinCanvasSize, MaxCanvasSize, GridSize);
            ei.ValueIndex = 2;
            ei.Section = "Editing";
            ei.SetIntegral();
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Height", CanvasSizeInPixels.Height, MinCanvasSize, MaxCanvasSize, GridSize);
            ei.ValueIndex = 3;
            ei.Section = "Editing";
            ei.SetIntegral();
            ei.Circuit = this;
            yield return ei;

            ei = new EditInfo("Autowire", ShouldKeepConnected);
            ei.ValueIndex = 9;
            ei.Section = "Editing";
            ei.Circuit = this;
            yield return ei;
        }

        /// <summary>
        /// Looks up one value by index, among the element's values when elm is a CircuitElm,
        /// otherwise among the circuit's; null when absent.
        /// </summary>
        public EditInfo GetEditValue(object elm, int index)
        {
            var ce = elm as CircuitElm;
            if (ce != null)
            {
                foreach (var ei in ce.GetEditValues())
                {
                    if (ei.ValueIndex == index)
                        return ei;
                }
            }
            else
            {
                foreach (var ei in GetEditValues(true))
                {
                    if (ei.ValueIndex == index)
                        return ei;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies one edited value, opening an edit first if none is open so EndEdit saves the
        /// change. Element values go to the element; circuit values follow the ValueIndex codes of
        /// GetEditValues, plus 6 for real time. Analysis is requested afterwards in every case.
        /// </summary>
        public void SetEditValue(EditInfo val)
        {
            var elm = val.Element;

            // The edit title names the element or the settings.
            if (!IsEditing)
                BeginEdit(elm != null ? "Edit " + elm.Title : "Edit Settings");

            if (val.Element != null)
            {
                // Index -1 is the element's name field.
                if (val.ValueIndex == -1)
                {
                    string name = val.textf.Text.Trim();
                    val.Element.Name = name;
                }
                else
                {
                    val.Element.setEditValue(val.ValueIndex, val);
                }
            }
            else if (val.ValueIndex == 0)
            {
                ShowVoltage = val.checkbox.Checked;
            }
            else if (val.ValueIndex == 1)
            {
                ThemeName = val.Choice.SelectedItem;
            }
            else if (val.ValueIndex == 2)
            {
                SetCanvasSize((float)val.Value, CanvasSizeInPixels.Height);
            }
            else if (val.ValueIndex == 3)
            {
                SetCanvasSize(CanvasSizeInPixels.Width, (float)val.Value);
            }
            else if (val.ValueIndex == 4)
            {
                _repo.Folder = val.Choice.SelectedItem;
            }
            else if (val.ValueIndex == 11)
            {
                ShouldAutoSetBandwidth = val.checkbox.Checked;
            }
            else if (val.ValueIndex == 5)
            {
                // A manual bandwidth change of more than 0.1% turns automatic bandwidth off: 4096
                // Hz to 8192 Hz is a 50% change.
                double oldBw = SimBandwidth;
                SimBandwidth = val.Value;
                double change = Math.Abs(oldBw - SimBandwidth) / SimBandwidth;
                if (change > 0.001)
                    ShouldAutoSetBandwidth = false;
            }
            else if (val.ValueIndex == 6)
            {
                KeepInRealTime = val.checkbox.Checked;
            }
            else if (val.ValueIndex == 7)
            {
                ShowDots = val.Choice.SelectedIndex != 0;
                ShowElectronFlow = val.Choice.SelectedIndex == 2;
            }
            else if (val.ValueIndex == 8)
            {
                // Raises NameChanged only when the trimmed name differs.
                string name = val.textf.Text.Trim();
                if (_repo.Name != name)
                {
                    _repo.Name = name;
                    var h = NameChanged;
                    if (h != null)
                        h();
                }
            }
            else if (val.ValueIndex == 9)
            {
                ShouldKeepConnected = val.checkbox.Checked;
            }
            else if (val.ValueIndex == 10)
            {
                IsEuroResistor = val.checkbox.Checked;
            }

            SetNeedsAnalysis();
        }

        /// <summary>
        /// Squared distance; (0,0) to (3,4) gives 25.
        /// </summary>
        private static int distanceSq(int x1, int y1, int x2, int y2)
        {
            x2 -= x1;
            y2 -= y1;
            return x2 * x2 + y2 * y2;
        }

        /// <summary>
        /// Plain wire with no flags and no extra fields.
        /// </summary>
        public WireElm ConstructWire(int x0, int y0, int x1, int y1)
        {
            return new WireElm(this, x0, y0, x1, y1, 0, new StringTokenizer(""));
        }

        private CircuitElm ConstructElement(CircuitElmCtor c, int x0, int y0, int x1, int y1)
        {
            return c(this, x0, y0, x1, y1, 0, new StringTokenizer(""));
        }

        /// <summary>
        /// Registration-only constructor call with a null simulator, used to read the type id.
        /// </summary>
        private static CircuitElm ConstructElement(CircuitElmCtor c)
        {
            return c(null, 1, 1, 1, 1, 1, new StringTokenizer(""));
        }

        private CircuitElm ConstructElement(CircuitElmCtor c, int x0, int y0, int x1, int y1, int f, StringTokenizer st)
        {
            return c(this, x0, y0, x1, y1, f, st);
        }

        public ICircuitRepository Repository
        {
            get
            {
                return _repo;
            }
            set
            {
                if (value != _repo)
                    _repo = value;
            }
        }

        /// <summary>
        /// True between BeginEdit and EndEdit or CancelEdit.
        /// </summary>
        public bool IsEditing { get; private set; }

        /// <summary>
        /// Opens an edit: snapshots the circuit text for cancel and undo and resets the move
        /// counter. A second call while editing is ignored, so the snapshot is from the first.
        /// </summary>
        public void BeginEdit(string editTitle)
        {
            if (IsEditing)
                return;

            IsEditing = true;
            _editTitle = editTitle;
            // Taken before any change, so CancelEdit and the repository see the prior state.
            _beginEditDump = DumpCircuit();
            _moveNumber = 0;
        }

        /// <summary>
        /// Restores the snapshot and drops all in-progress move and routing state.
        /// </summary>
        public void CancelEdit()
        {
            if (!IsEditing)
                return;

            // ReadDump with retain false replaces everything, including settings and scopes.
            ReadDump(_beginEditDump, false);
            _postsKeepConnected = null;
            _selKeepConnected = null;
            _selKeepConnectedAutoRoutes = null;
            GhostElements = null;
            IsEditing = false;
        }

        /// <summary>
        /// Closes the edit: removes zero-length elements, makes auto-routed wires permanent,
        /// adjusts bandwidth if automatic, clears move state, and stores before and after texts in
        /// the repository under the edit title.
        /// </summary>
        public void EndEdit()
        {
            if (!IsEditing)
                return;

            _listLock.EnterWriteLock();
            try
            {
                RemoveZeroLengthElements();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }

            // Called after the write lock is released because it takes the read lock.
            CommitAutoRouted();

            if (ShouldAutoSetBandwidth)
                AutoSetBandwidth();

            _postsKeepConnected = null;
            _selKeepConnected = null;
            _selKeepConnectedAutoRoutes = null;
            GhostElements = null;
            IsEditing = false;

            _repo.Save(_editTitle, _beginEditDump, DumpCircuit());
        }

        public bool CanUndo
        {
            get
            {
                return _repo.CanUndo;
            }
        }

        public bool CanRedo
        {
            get
            {
                return _repo.CanRedo;
            }
        }

        /// <summary>
        /// Reloads the text the repository returns, replacing the circuit.
        /// </summary>
        public void Undo()
        {
            if (!_repo.CanUndo)
                return;
            string dump = _repo.Undo();
            ReadDump(dump, false);
        }

        public void Redo()
        {
            if (!_repo.CanRedo)
                return;
            string dump = _repo.Redo();
            ReadDump(dump, false);
        }

        public bool CanPaste
        {
            get
            {
                return _clipboard.Length > 0;
            }
        }

        public string Clipboard
        {
            get
            {
                return _clipboard;
            }
            set
            {
                _clipboard = value;
            }
        }

        public void ClearClipboard()
        {
            _clipboard = "";
        }

        /// <summary>
        /// Moves selected elements to the clipboard. The list is walked backwards so removals skip
        /// nothing; the clipboard therefore holds them in reverse list order.
        /// </summary>
        public void CutSelection()
        {
            _listLock.EnterWriteLock();
            try
            {
                ClearClipboard();
                for (int i = elmList.Count - 1; i >= 0; i--)
                {
                    CircuitElm elm = elmList[i];
                    if (elm.Selected)
                    {
                        _clipboard = _clipboard + elm.dump() + "\n";
                        elm.delete();
                        elmList.RemoveAt(i);
                    }
                }
                SetNeedsAnalysis();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        public void DeleteSelection()
        {
            _listLock.EnterWriteLock();
            try
            {
                for (int i = elmList.Count - 1; i >= 0; i--)
                {
                    CircuitElm elm = elmList[i];
                    if (elm.Selected)
                    {
                        elm.delete();
                        elmList.RemoveAt(i);
                    }
                }
                SetNeedsAnalysis();
            }
            finally
            {
                _listLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Replaces the clipboard with the selected elements' dump lines in list order.
        /// </summary>
        public void CopySelection()
        {
            _listLock.EnterReadLock();
            try
            {
                ClearClipboard();
                foreach (CircuitElm elm in elmList)
                {
                    if (elm.Selected)
                        _clipboard = _clipboard + elm.dump() + "\n";
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Duplicates the selection around the grid-snapped average of the selected elements' first
        /// points.
        /// </summary>
        public void DuplicateSelection()
        {
            string dump = "";
            int sumX = 0;
            int sumY = 0;
            int count = 0;

            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                {
                    if (elm.Selected)
                    {
                        dump = dump + elm.dump() + "\n";
                        sumX += elm.x;
                        sumY += elm.y;
                        count++;
                    }
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }

            // Averages use integer division: x positions 10 and 25 average to 17 before snapping.
            if (count > 0)
                InsertDump(dump, Snap(new PointF(sumX / count, sumY / count)));
        }

        public void Paste(CircuitPoint desiredPoint)
        {
            InsertDump(_clipboard, desiredPoint);
        }

        /// <summary>
        /// Adds dump text as new, selected elements and moves them as a group. The group's centre
        /// is moved to desiredPoint, then stepped one grid cell down and right until it no longer
        /// overlaps the elements that existed before, then shifted back inside the margins, and the
        /// total offset is snapped to the grid.
        /// </summary>
        public void InsertDump(string dump, CircuitPoint desiredPoint)
        {
            // Only the inserted elements end up selected.
            ClearSelection();

            int oldCount = 0;
            _listLock.EnterReadLock();
            try
            {
                oldCount = elmList.Count;
            }
            finally
            {
                _listLock.ExitReadLock();
            }

            // Appends after the existing elements, so indexes from oldCount on are the new ones.
            ReadDump(dump, true);

            _listLock.EnterReadLock();
            try
            {
                var bounds = new Rectangle(0, 0, 0, 0);
                for (int i = oldCount; i != elmList.Count; i++)
                {
                    CircuitElm elm = elmList[i];
                    elm.Selected = true;
                    var bb = elm.boundingBox;
                    // While the running box still has zero width, each box replaces it instead of
                    // being unioned.
                    if (bounds.Width != 0)
                        bounds = Rectangle.Union(bounds, bb);
                    else
                        bounds = bb;
                }

                int dx = 0;
                int dy = 0;
                if (bounds.Width > 0)
                {
                    var center = RectangleEx.GetCenter(bounds);
                    // Offset that puts the group's centre on desiredPoint: centre (100,100) to
                    // (300,200) gives SnapGrid(200) = 192 and SnapGrid(100) = 96 with GridSize 32.
                    dx = SnapGrid(desiredPoint.X - center.X);
                    dy = SnapGrid(desiredPoint.Y - center.Y);
                }
                bounds.Offset(dx, dy);

                // Don't paste on top of the existing circuit
                while (BoundingBoxIntersectsCircuit(bounds, oldCount))
                {
                    // Steps diagonally by one grid cell until the box clears the old elements.
                    dx += GridSize;
                    dy += GridSize;
                    bounds.Offset(GridSize, GridSize);
                }

                // Keep it on the canvas
                if (bounds.Left < MarginSize)
                {
                    dx += MarginSize - bounds.Left;
                    bounds.Offset(MarginSize - bounds.Left, 0);
                }
                if (bounds.Right > CanvasSizeInPixels.Width - MarginSize)
                {
                    int d = CanvasSizeInPixels.Width - MarginSize - bounds.Right;
                    dx += d;
                    bounds.Offset(d, 0);
                }
                if (bounds.Top < MarginSize)
                {
                    dy += MarginSize - bounds.Top;
                    bounds.Offset(0, MarginSize - bounds.Top);
                }
                if (bounds.Bottom > CanvasSizeInPixels.Height - MarginSize)
                {
                    int d = CanvasSizeInPixels.Height - MarginSize - bounds.Bottom;
                    dy += d;
                    bounds.Offset(0, d);
                }

                dx = SnapGrid(dx);
                dy = SnapGrid(dy);

                // Moving under the read lock only changes element coordinates, not the list.
                for (int i = oldCount; i != elmList.Count; i++)
                {
                    CircuitElm elm = elmList[i];
                    elm.Move(dx, dy);
                }

                SetNeedsAnalysis();
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Margin kept free around the canvas edges: one grid cell.
        /// </summary>
        public int MarginSize
        {
            get
            {
                return GridSize;
            }
        }

        /// <summary>
        /// Tests only the first numElements elements, the ones that existed before an insert.
        /// </summary>
        private bool BoundingBoxIntersectsCircuit(Rectangle r, int numElements)
        {
            for (int i = 0; i < elmList.Count && i < numElements; i++)
            {
                CircuitElm elm = elmList[i];
                if (elm.boundingBox.IntersectsWith(r))
                    return true;
            }
            return false;
        }

        public void ClearSelection()
        {
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                    elm.Selected = false;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        public bool CanExpandSelection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Grows a set of points from all posts of the anchors and repeatedly adds any source
        /// element with a post in the set, together with all its posts. Each addition restarts the
        /// scan, so elements attached through other attached elements are found too. Returns them
        /// in the order found.
        /// </summary>
        private static List<CircuitElm> GetAttachedElms(IEnumerable<CircuitElm> source, IEnumerable<CircuitElm> anchors)
        {
            var points = new Dictionary<CircuitPoint, CircuitPoint>();
            foreach (var p in anchors.SelectMany(s => Enumerable.Range(0, s.getPostCount()), (s, i) => s.getPost(i)))
                points[p] = p;

            var remaining = source.ToList();
            var attached = new List<CircuitElm>();
            bool changed = true;

            while (remaining.Count > 0 && changed)
            {
                changed = false;
                for (int i = 0; !changed && i < remaining.Count; i++)
                {
                    var elm = remaining[i];
                    for (int j = 0; !changed && j < elm.getPostCount(); j++)
                    {
                        var post = elm.getPost(j);
                        if (points.ContainsKey(post))
                        {
                            for (int k = 0; k < elm.getPostCount(); k++)
                            {
                                post = elm.getPost(k);
                                points[post] = post;
                            }
                            attached.Add(elm);
                            remaining.RemoveAt(i);
                            changed = true;
                        }
                    }
                }
            }

            return attached;
        }

        /// <summary>
        /// Widens the selection. By default it adds everything attached to it. If every selected
        /// element is a non-wire column element, only column elements with the first selected
        /// element's x are followed; likewise rows with y; if only wires are selected, only wires
        /// are followed. If nothing new would be added, the whole circuit is selected.
        /// </summary>
        public void ExpandSelection()
        {
            _listLock.EnterReadLock();
            try
            {
                var sel = elmList.Where(s => s.Selected).ToList();
                var unsel = elmList.Where(s => !s.Selected).ToList();

                // Nothing to expand from.
                if (sel.Count == 0)
                    return;

                var toSelect = GetAttachedElms(unsel, sel);
                var mode = ExpandSelectionMode.Attached;

                if (mode == ExpandSelectionMode.Attached && sel.All(e => !(e is WireElm) && e.IsColumn))
                {
                    var column = GetAttachedElms(unsel.Where(e => e.IsColumn && e.x == sel[0].x), sel);
                    if (column.Count > 0)
                    {
                        mode = ExpandSelectionMode.Column;
                        toSelect = column;
                    }
                }

                if (mode == ExpandSelectionMode.Attached && sel.All(e => !(e is WireElm) && e.IsRow))
                {
                    var row = GetAttachedElms(unsel.Where(e => e.IsRow && e.y == sel[0].y), sel);
                    if (row.Count > 0)
                    {
                        mode = ExpandSelectionMode.Row;
                        toSelect = row;
                    }
                }

                if (mode == ExpandSelectionMode.Attached && sel.All(e => e is WireElm))
                {
                    var wires = GetAttachedElms(unsel.Where(e => e is WireElm), sel);
                    if (wires.Count > 0)
                    {
                        mode = ExpandSelectionMode.WireNode;
                        toSelect = wires;
                    }
                }

                // All on an empty list is true, so finding nothing attached also selects
                // everything.
                if (mode == ExpandSelectionMode.Attached && toSelect.All(e => e.Selected))
                {
                    mode = ExpandSelectionMode.All;
                    toSelect = elmList;
                }

                foreach (var elm in toSelect)
                    elm.Selected = true;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Selects exactly the elements whose posts all lie inside the polygon, or both points for
        /// elements without posts, and deselects every other element.
        /// </summary>
        public void SelectArea(List<PointF> poly)
        {
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                {
                    int numPosts = elm.getPostCount();
                    bool inside = true;
                    // Elements with posts are inside only when every post is.
                    if (numPosts > 0)
                    {
                        for (int i = 0; inside && i < numPosts; i++)
                            inside = PointInArea(elm.getPost(i), poly);
                    }
                    else
                    {
                        inside = PointInArea(elm.GetPoint(0), poly) && PointInArea(elm.GetPoint(1), poly);
                    }
                    elm.Selected = inside;
                }
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Even-odd crossing test: counts polygon edges that cross the horizontal line through the
        /// point to its left. For the square (0,0),(10,0),(10,10),(0,10) and the point (5,5), only
        /// the edge at x = 0 counts, so the point is inside. An empty polygon gives false.
        /// </summary>
        private bool PointInArea(CircuitPoint pt, List<PointF> poly)
        {
            int n = poly.Count;
            int j = n - 1;
            bool oddNodes = false;
            float x = pt.X;
            float y = pt.Y;

            for (int i = 0; i < n; i++)
            {
                if ((poly[i].Y < y && poly[j].Y >= y) || (poly[j].Y < y && poly[i].Y >= y))
                {
                    // x coordinate where the edge crosses the point's y, by linear interpolation
                    // between the edge's ends.
                    if (poly[i].X + (y - poly[i].Y) / (poly[j].Y - poly[i].Y) * (poly[j].X - poly[i].X) < x)
                        oddNodes = !oddNodes;
                }
                j = i;
            }

            return oddNodes;
        }

        public void SelectAll()
        {
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                    elm.Selected = true;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        public void DeselectAll()
        {
            _listLock.EnterReadLock();
            try
            {
                foreach (CircuitElm elm in elmList)
                    elm.Selected = false;
            }
            finally
            {
                _listLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Depth-first search for a path between two nodes through elements of one kind, used by
        /// AnalyzeCircuit's checks. The starting element is excluded, and which other elements may
        /// carry the path depends on the search type.
        /// </summary>
        private class FindPathInfo
        {
            public const int INDUCT = 1;
            public const int VOLTAGE = 2;
            public const int SHORT = 3;
            public const int CAP_V = 4;

            /// <summary>
            /// Nodes on the current search path; unmarked again on return, so the search tries
            /// every simple path.
            /// </summary>
            private bool[] used;
            private int dest;
            private CircuitElm firstElm;
            private int type;
            private CirSim sim;

            /// <summary>
            /// used covers every node of the current analysis.
            /// </summary>
            public FindPathInfo(int t, CircuitElm e, int d, CirSim sim)
            {
                this.sim = sim;
                dest = d;
                type = t;
                firstElm = e;
                used = new bool[sim.nodeList.Count];
            }

            public bool findPath(int n1)
            {
                return findPath(n1, -1);
            }

            /// <summary>
            /// A negative depth never reaches 0 and means unlimited; a depth of 5 lets the search
            /// expand up to five levels from the start.
            /// </summary>
            public bool findPath(int n1, int depth)
            {
                if (n1 == dest)
                    return true;
                // Post-decrement: the check uses the depth before this level consumes one.
                if (depth-- == 0)
                    return false;
                // A node already on the current path is not entered again.
                if (used[n1])
                    return false;
                used[n1] = true;

                for (int i = 0; i != sim.elmList.Count; i++)
                {
                    CircuitElm ce = sim.elmList[i];
                    if (ce == firstElm)
                        continue;
                    // INDUCT excludes current sources; VOLTAGE allows only wires and voltage
                    // sources; SHORT only wires; CAP_V wires, capacitors and voltage sources.
                    if (type == INDUCT && ce is CurrentElm)
                        continue;
                    if (type == VOLTAGE && !(ce.isWire() || ce is VoltageElm))
                        continue;
                    if (type == SHORT && !ce.isWire())
                        continue;
                    if (type == CAP_V && !(ce.isWire() || ce is CapacitorElm || ce is VoltageElm))
                        continue;

                    // From ground the path may continue at any post of an allowed element that has
                    // a ground connection.
                    if (n1 == 0)
                    {
                        // look for posts which have a ground connection;
                        // our path can go through ground
                        for (int j = 0; j != ce.getPostCount(); j++)
                        {
                            if (ce.hasGroundConnection(j) && findPath(ce.getNode(j), depth))
                            {
                                used[n1] = false;
                                return true;
                            }
                        }
                    }

                    int k;
                    // Finds which post of ce sits on the current node; elements not touching it
                    // are skipped.
                    for (k = 0; k != ce.getPostCount(); k++)
                    {
                        if (ce.getNode(k) == n1)
                            break;
                    }
                    if (k == ce.getPostCount())
                        continue;

                    // A post with a ground connection lets the path jump to ground.
                    if (ce.hasGroundConnection(k) && findPath(0, depth))
                    {
                        used[n1] = false;
                        return true;
                    }

                    // Another inductor is passed only if it carries the same current in the path's
                    // direction, within 1e-10.
                    if (type == INDUCT && ce is InductorElm)
                    {
                        double c = ce.getCurrent();
                        // Current is measured relative to the entering post, so entering at post 0
                        // flips its sign.
                        if (k == 0)
                            c = -c;
                        if (Math.Abs(c - firstElm.getCurrent()) > 1e-10)
                            continue;
                    }

                    // Continues from the entering post to each other post that getConnection links
                    // to it.
                    for (int j = 0; j != ce.getPostCount(); j++)
                    {
                        if (j == k)
                            continue;
                        if (ce.getConnection(k, j) && findPath(ce.getNode(j), depth))
                        {
                            used[n1] = false;
                            return true;
                        }
                    }
                }

                // Unmarks on failure too, so other branches may pass through this node.
                used[n1] = false;
                return false;
            }
        }

        /// <summary>
        /// Result of HitTest: the element, and which end point or post was hit; either or both may
        /// be null.
        /// </summary>
        public class Hit
        {
            public CircuitElm Element;
            public int? Point;
            public int? Post;

            /// <summary>
            /// Point of the hit: the end point if set, else the post, else the element's first
            /// point; null without an element.
            /// </summary>
            public CircuitPoint CurrentCircuitPoint
            {
                get
                {
                    if (Element == null)
                        return null;
                    if (Point.HasValue)
                        return Element.GetPoint(Point.Value);
                    if (Post.HasValue)
                        return Element.getPost(Post.Value);
                    return Element.GetPoint(0);
                }
            }

            public override string ToString()
            {
                return string.Format("[Hit: Element={0}, Point={1}, Post={2}]", Element, Point, Post);
            }
        }

        /// <summary>
        /// Links a post of the dragged element to the route that keeps it connected.
        /// </summary>
        private class PostKeepConnected
        {
            public PostRef Post;
            public AutoRoute AutoRoute;
        }

        /// <summary>
        /// Orders routes by Length, ascending or, with Reverse, descending.
        /// </summary>
        private class AutoRouteComparer : IComparer<AutoRoute>
        {
            public bool Reverse;

            public int Compare(AutoRoute x, AutoRoute y)
            {
                if (Reverse)
                    return y.Length.CompareTo(x.Length);
                return x.Length.CompareTo(y.Length);
            }
        }

        private class WireSplit
        {
            public WireElm Wire;
        }

        /// <summary>
        /// Constructor signature shared by all element types: simulator, both end points, flags,
        /// and a tokenizer positioned after the flags.
        /// </summary>
        private delegate CircuitElm CircuitElmCtor(CirSim sim, int x, int y, int x2, int y2, int f, StringTokenizer st);

        private enum ExpandSelectionMode
        {
            WireNode,
            Column,
            Row,
            Attached,
            All,
            None,
        }
    }
}
