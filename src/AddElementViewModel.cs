/*
 * Builds a hidden circuit holding one sample of each listed element type, laid out left to right
 * in a single row. The constructor creates each sample at the current x cursor and passes it to
 * AddElement. AddElement registers the sample with the circuit and moves the cursor past the
 * sample's rightmost post plus two grid cells. Once every sample is placed, one draw pass over the
 * circuit fills in label content, and the final cursor becomes DesiredWidth. The accelerometer
 * sample is included only when the constructor is told the platform supports it.
 */
using System;
using Circuit.Elements;
using CrossGraphics;

namespace Circuit
{
    public class AddElementViewModel
    {
        /// <summary>
        /// Circuit that owns the samples; its display flags are all off, so drawing leaves out
        /// dots, errors, grid, values and voltage.
        /// </summary>
        public CirSim TemplateCircuit { get; private set; }
        /// <summary>
        /// Total width of the row in circuit coordinates: the x cursor left after the last sample.
        /// </summary>
        public int DesiredWidth { get; private set; }
        /// <summary>
        /// X position where the next sample starts. It begins at 32 and never decreases. _iy is
        /// never changed, so every sample shares the same top edge.
        /// </summary>
        private int _ix = 32;
        private int _iy = 32;

        public AddElementViewModel (bool supportsAccelerometer = true)
        {
            // The flags are set in the initializer, so they are already in effect before any
            // sample is added or drawn.
            TemplateCircuit = new CirSim (new NoCircuitRepo ()) {
                ShowDots = false,
                ShowErrors = false,
                ShowGrid = false,
                ShowValues = false,
                ShowVoltage = false
            };

            // Vertical samples span two grid cells, from _iy to _iy + 2*gridSize. Horizontal ones
            // lie on _iy + gridSize. Sources and the rail list the lower point first; most other
            // vertical parts list the upper point first.
            int gridSize = TemplateCircuit.GridSize;
            CircuitElm stub;
            // The last two arguments are a flags value and a parameter tokenizer. An empty
            // tokenizer leaves the element at its defaults, while non-empty ones produce variants
            // of the same class, as the next two VoltageElm rows do.
            stub = new VoltageElm(TemplateCircuit, _ix,_iy+2 * gridSize,_ix,_iy, 0, new StringTokenizer("")); AddElement(stub);
            stub = new GroundElm(TemplateCircuit, _ix,_iy, _ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new VoltageElm(TemplateCircuit, _ix,_iy+2 * gridSize,_ix,_iy, 0, new StringTokenizer("1 1")); AddElement(stub);
            stub = new VoltageElm(TemplateCircuit, _ix,_iy+2 * gridSize,_ix,_iy, 0, new StringTokenizer("2 1 2.5 2.5 0 0.5")); AddElement(stub);
            stub = new RailElm(TemplateCircuit, _ix,_iy+2 * gridSize,_ix,_iy, 0, new StringTokenizer("")); AddElement(stub);
            stub = new SweepElm(TemplateCircuit, _ix,_iy+2 * gridSize,_ix,_iy, 0, new StringTokenizer("")); AddElement(stub);
            stub = new IC78xxElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new CurrentElm(TemplateCircuit, _ix,_iy+2 * gridSize,_ix,_iy, 0, new StringTokenizer("")); AddElement(stub);
            stub = new ResistorElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new CapacitorElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new InductorElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            // The text sample starts one grid cell left of the cursor. Because AddElement treats
            // the cursor as a floor, a post lying to the left never pulls the row back.
            stub = new TextElm(TemplateCircuit, _ix - gridSize,_iy,_ix,_iy, 9, new StringTokenizer("")); AddElement(stub);
            stub = new MicrophoneElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new SpeakerElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new BuzzerElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new DCMotorElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);

            stub = new LedElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize,0, new StringTokenizer(""));AddElement(stub);
            stub = new LampElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new PotElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new SwitchElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            // Horizontal samples run along _iy + gridSize and span two cells; the op-amp spans
            // four and the gates three. Their right-hand posts therefore push the cursor further
            // than the vertical samples do.
            stub = new Switch2Elm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new AnalogSwitchElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new AnalogSwitch2Elm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new RelayElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize, 0, new StringTokenizer("2")); AddElement(stub);
            stub = new TransformerElm(TemplateCircuit, _ix,_iy,_ix+2 * gridSize,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new DiodeElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new ZenerElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new ScrElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            // The tokenizer values 1 and -1 give two transistor samples from one class. The
            // MosfetElm and JfetElm pairs below differ in the flags argument (0 or 1) instead.
            stub = new TransistorElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize,0, new StringTokenizer("1")); AddElement(stub);
            stub = new TransistorElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize,0, new StringTokenizer("-1")); AddElement(stub);
            stub = new MosfetElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new MosfetElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize,1, new StringTokenizer("")); AddElement(stub);
            stub = new JfetElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new JfetElm(TemplateCircuit, _ix,_iy+gridSize,_ix+2 * gridSize,_iy+gridSize,1, new StringTokenizer("")); AddElement(stub);
            stub = new OpAmpElm(TemplateCircuit, _ix,_iy+gridSize,_ix+4 * gridSize,_iy+gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new AdcElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new DacElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new InverterElm(TemplateCircuit, _ix,_iy+gridSize,_ix+3 * gridSize,_iy+gridSize,0,new StringTokenizer("2")); AddElement(stub);
            stub = new AndGateElm(TemplateCircuit, _ix,_iy+gridSize,_ix+3 * gridSize,_iy+gridSize,0,new StringTokenizer("2")); AddElement(stub);
            stub = new NandGateElm(TemplateCircuit, _ix,_iy+gridSize,_ix+3 * gridSize,_iy+gridSize,0,new StringTokenizer("2")); AddElement(stub);
            stub = new OrGateElm(TemplateCircuit, _ix,_iy+gridSize,_ix+3 * gridSize,_iy+gridSize, 0,new StringTokenizer("2")); AddElement(stub);
            stub = new NorGateElm(TemplateCircuit, _ix,_iy+gridSize,_ix+3 * gridSize,_iy+gridSize,0, new StringTokenizer("2")); AddElement(stub);
            stub = new XorGateElm(TemplateCircuit, _ix,_iy+gridSize,_ix+3 * gridSize,_iy+gridSize,0, new StringTokenizer("2"));AddElement(stub);
            stub = new TimerElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize,2, new StringTokenizer("")); AddElement(stub);
            stub = new JKFlipFlopElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new DFlipFlopElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new CounterElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);

            // Leaving out the accelerometer shifts every later sample left by that sample's width
            // plus spacing.
            if (supportsAccelerometer) {
                stub = new AccelerometerElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            }

            stub = new BcdToSevenSegElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new SevenSegElm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            stub = new IC7400Elm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("")); AddElement(stub);
            // The three IC7400Elm samples come from one class and differ only in the tokenizer
            // value.
            stub = new IC7400Elm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("74166")); AddElement(stub);
            stub = new IC7400Elm(TemplateCircuit, _ix,_iy,_ix,_iy+2 * gridSize, 0, new StringTokenizer("74157")); AddElement(stub);

            //Draw to fill in the label content.
            var g = new NullGraphics ();
            // This has to run after every AddElement call so each sample is covered; NullGraphics
            // throws the drawn output away.
            TemplateCircuit.Draw (g);

            DesiredWidth = _ix;
        }

        /// <summary>
        /// Adds a sample to the circuit and advances the x cursor. Example: if the cursor is 32,
        /// the rightmost post is at x 64 and GridSize is 16, the next sample starts at 64 + 32 =
        /// 96.
        /// </summary>
        void AddElement (CircuitElm e)
        {
            // Resistors, capacitors and inductors keep their existing Name; every other sample
            // takes its Title as its Name.
            if (!(e is ResistorElm || e is CapacitorElm || e is InductorElm)) {
                e.Name = e.Title;
            }
            TemplateCircuit.AddElement (e);
            int ix = _ix;
            // Only post X positions count toward spacing, so any drawing that extends past the
            // rightmost post is not allowed for.
            for (int i = 0; i < e.getPostCount (); i++) {
                ix = Math.Max (ix, e.getPost (i).X);
            }
            _ix = ix + (2 * TemplateCircuit.GridSize);
        }
    }
}
