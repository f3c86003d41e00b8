/*
 * Simulates a configurable logic chip whose behaviour comes from a nested IC subclass. A static
 * registry maps each chip key to its class, and the chip is picked from the saved line or from the
 * edit dialog. CreatePins has the chip fill the pin array, then lays the pins out on two sides. On
 * every step, doStep copies node voltages into the input pins, runs the chip's Execute, and drives
 * each output pin through a voltage source at 0 or the chip's high voltage. A chip that switches
 * pin directions makes execute recount outputs and request a new analysis, and _sourcesPending
 * stops outputs being driven until stamp runs again.
 */
#define SMALLSCREEN
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrossGraphics;


namespace Circuit.Elements
{
    /// <summary>
    /// The chip's logic, pin names and pin directions come from the IC instance in _ic, while this
    /// element handles layout, voltage sources and saving. _ic can become null when the edit dialog
    /// gets an unknown key, and every member here checks for that.
    /// </summary>
    public class IC7400Elm : ChipElm
    {
        /// <summary>
        /// Loads the element from a saved line, whose token after the base fields is the chip key.
        /// </summary>
        public IC7400Elm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base(sim, xa, ya, xb, yb, f, st)
        {
            // The 7400 is the fallback. It stays in place when the token names no registered chip,
            // and also when reading the token throws, because the empty catch below swallows that
            // exception.
            _ic = MakeIC("7400");
            try
            {
                // MakeIC returns null for an unknown key, so this line alone never clears the
                // fallback chip.
                IC ic = MakeIC(st.nextToken());
                if (ic != null)
                {
                    _ic = ic;
                }
            }
            catch (Exception)
            {
            }
            // Pins are set up only once the chip is settled, because the pin count, names and
            // layout all depend on _ic.
            SetupPins();
        }

        /// <summary>
        /// Builds the chip registry once per process by scanning the assembly that contains IC for
        /// every type that can be assigned to it. IC is a private nested class, so only the chip
        /// classes nested here can derive from it. Concrete intermediate classes such as IC7404,
        /// IC7408 and IC74393 are registered under their own keys as well.
        /// </summary>
        static IC7400Elm()
        {
            Type icBaseType = typeof(IC);
            Type[] types = icBaseType.Assembly.GetTypes();
            _icTypes = new Dictionary<string, Type>();
            foreach (Type type in types)
            {
                // The abstract base itself is excluded, because Activator could not create it and
                // it has no key.
                if (icBaseType.IsAssignableFrom(type) && type != icBaseType)
                {
                    // Each key is the class name without its first two characters: IC7400 becomes
                    // "7400" and IC741G02 becomes "741G02". Dictionary.Add would throw on a
                    // duplicate key, but the class names here are all distinct.
                    string name = type.Name.Substring(2);
                    _icTypes.Add(name, type);
                }
            }
        }

        public override string DescriptionText
        {
            get { return "7400 Series TTL ICs."; }
        }

        public override string WikipediaUrl
        {
            get { return "http://en.wikipedia.org/wiki/7400_series"; }
        }

        /// <summary>
        /// Creates a new instance on every call, so each element keeps its own counter and register
        /// state. Activator needs the parameterless constructor that every chip class has.
        /// </summary>
        private static IC MakeIC(string name)
        {
            Type t;
            if (_icTypes.TryGetValue(name, out t))
            {
                return (IC)Activator.CreateInstance(t);
            }
            return null;
        }

        /// <summary>
        /// Appends the chip key after the base fields, and the constructor reads it back through
        /// MakeIC. With no chip, "?" is saved, which matches no key, so reloading that line gives
        /// the 7400 fallback.
        /// </summary>
        public override string dump()
        {
            return base.dump() + " " + DV(_ic != null ? _ic.Name : "?");
        }

        public override string getChipName()
        {
            // Shows key and description, for example "7400 Quadruple 2-input NAND Gate", and a
            // generic label only when no chip is set.
            return _ic != null ? _ic.Name + " " + _ic.Description : "7400 Series IC";
        }

        public override int GetTypeId()
        {
            return 274;
        }

        protected override bool needsBits()
        {
            return false;
        }

        /// <summary>
        /// Clears the chip's own state as well as the base state. Without this, counters, shift
        /// registers and clock-edge memory would carry over a reset.
        /// </summary>
        public override void reset()
        {
            base.reset();
            if (_ic != null)
            {
                _ic.Reset();
            }
        }

        /// <summary>
        /// Sizes the body at 3 columns by half the pin count rounded up: 14 pins give 7 rows and 5
        /// pins give 3. The chip fills the pin array in package order. The first sizeY pins go down
        /// the west side with pos equal to their index, and the rest go on the east side with pos
        /// counted back from the end, so numbering runs down the left and back up the right. For 14
        /// pins, index 7 gets east pos 6 and index 13 gets east pos 0. For 5 pins, indices 0 to 2
        /// are west 0 to 2, and indices 3 and 4 are east 1 and 0.
        /// </summary>
        protected override void CreatePins()
        {
            // The voltage source count is rebuilt from scratch on every layout, starting from the
            // directions that SetupPins gave the pins.
            _numVoltSources = 0;
            sizeX = 3;
            if (_ic != null)
            {
                sizeY = (_ic.NumPins + 1) / 2;
                pins = new Pin[_ic.NumPins];
                // The post count always equals the pin count. doStep and getPostCount rely on this
                // to index nodes and volts in parallel with pins.
                _postCount = pins.Length;

                _ic.SetupPins(pins);

                int i = 0;
                foreach (Pin p in pins)
                {
                    // The loop stops at the first empty slot, so pins after it get no side,
                    // position, owner or source count.
                    if (p == null)
                    {
                        break;
                    }
                    // Each pin is tied back to this element before layout.
                    p.Element = this;
                    if (i < sizeY)
                    {
                        p.side = Side.West;
                        p.pos = i;
                    }
                    else
                    {
                        p.side = Side.East;
                        p.pos = pins.Length - 1 - i;
                    }
                    // Each output pin needs one voltage source. A 7400 has four outputs and so
                    // starts with four sources.
                    _numVoltSources += p.output ? 1 : 0;
                    i++;
                }
            }
            else
            {
                // Without a chip, the element is a pinless two-row box with no posts and no
                // sources.
                sizeY = 2;
                pins = new Pin[0];
                _postCount = 0;
            }
        }

        /// <summary>
        /// Runs once per simulation step, in three stages: read the inputs, compute the logic, then
        /// drive the outputs.
        /// </summary>
        public override void doStep()
        {
            int i;
            int postCount = _postCount;
            for (i = 0; i != postCount; i++)
            {
                Pin p = pins[i];
                // Output pins are skipped, so the values Execute wrote to them survive to the next
                // step. Counters and edge-detecting chips depend on that.
                if (p == null || p.output)
                {
                    continue;
                }
                // The analog voltage is kept for chips that read it directly, such as the
                // Schmitt-trigger inverter and the supply check in SetOff.
                p.Voltage = volts[i];
                // The digital level uses a fixed 2.5 V threshold, so 3.1 V reads as high and 2.4 V
                // reads as low.
                p.value = volts[i] > 2.5;
            }
            // execute may change pin directions and the voltage source count, which is why the
            // driving loop below re-checks each pin's output flag.
            execute();
            // High outputs are driven at the chip's own high voltage: 5 V by default and 15 V or
            // 30 V for the high-voltage inverters and buffers. A low output is always driven at 0
            // V.
            double vOut = _ic != null ? _ic.HighOutputVoltage : 5.0;
            for (i = 0; i < pins.Length; i++)
            {
                // Only posts that exist are driven, and their count is _postCount, which is set
                // equal to pins.Length.
                if (i == getPostCount())
                {
                    break;
                }
                Pin p = pins[i];
                if (p != null && p.output && !_sourcesPending)
                {
                    // Only pins that are still outputs after Execute are driven. A pin the chip
                    // switched to an input in this step gets no source update, and after a pin
                    // became an output none is driven until the analysis gives it a source.
                    Circuit.updateVoltageSource(0, nodes[i], p.voltSource, p.value ? vOut : 0);
                }
            }
        }

        /// <summary>
        /// Runs the chip's logic and handles pins that change direction. NeedsAnalysis is cleared
        /// first, so only a direction change made by this call can trigger the recount.
        /// </summary>
        protected override void execute()
        {
            if (_ic != null)
            {
                _ic.NeedsAnalysis = false;
                _ic.Execute(pins);
                // After a direction change, output pins are recounted so that
                // getVoltageSourceCount reports the new number for the next analysis.
                if (_ic.NeedsAnalysis)
                {
                    int c = 0;
                    foreach (Pin t in pins)
                    {
                        // An empty pin slot ends this method at once, without updating the count
                        // or requesting analysis.
                        if (t == null) return;
                        c += t.output ? 1 : 0;
                    }
                    // A pending flag is raised only when the count grows, because the new outputs
                    // have no source index until the circuit is stamped again. For example, when
                    // the 74595 turns its eight parallel outputs back on, the count goes from 1 to
                    // 9 and doStep drives nothing until stamp. A shrinking count keeps the
                    // existing sources. The |= keeps an earlier pending state through several
                    // steps.
                    _sourcesPending |= c > _numVoltSources;
                    _numVoltSources = c;
                    // Asks the circuit to rebuild its matrix, which uses the updated source count.
                    Circuit.SetNeedsAnalysis();
                }
            }
        }

        public override int getVoltageSourceCount()
        {
            return _numVoltSources;
        }

        /// <summary>
        /// Clearing the flag before the base stamp lets doStep drive outputs again from the next
        /// step on.
        /// </summary>
        public override void stamp()
        {
            _sourcesPending = false;
            base.stamp();
        }

        public override int getPostCount()
        {
            return _postCount;
        }
        
        /// <summary>
        /// When the element has no user-given name, the chip key is drawn centred 12 pixels below
        /// the body.
        /// </summary>
        protected override void draw(IGraphics g)
        {
            base.draw(g);

            if (Name.Length == 0 && _ic != null)
            {
                g.SetColor(Circuit.Theme.ElementTextColor);
                drawCenteredText(g, _ic.Name, (boundingBox.Left + boundingBox.Right) / 2, boundingBox.Bottom + 12, true, false);
            }
        }

        /// <summary>
        /// The contract every chip model implements. SetupPins fills all NumPins slots with named
        /// pins in package order and marks outputs. Execute reads the value and Voltage of input
        /// pins and writes the value of output pins, and doStep turns those values into voltages. A
        /// chip that changes a pin's output flag must set NeedsAnalysis.
        /// </summary>
        private abstract class IC
        {
            /// <summary>
            /// Cleared by the element before each Execute and set by a chip whose pin directions
            /// changed during that call.
            /// </summary>
            public bool NeedsAnalysis;

            public abstract string Description
            {
                get;
            }

            public abstract int NumPins { get; }

            /// <summary>
            /// Derived from the class name in the same way as the registry key, so it can be used
            /// with MakeIC. It is what dump saves and what the edit list shows first.
            /// </summary>
            public string Name
            {
                get
                {
                    return GetType().Name.Substring(2);
                }
            }

            public abstract void SetupPins(Pin[] pins);
            public abstract void Execute(Pin[] pins);

            /// <summary>
            /// The voltage doStep gives a high output. Subclasses raise it to model high-voltage
            /// output variants.
            /// </summary>
            public virtual double HighOutputVoltage
            {
                get { return 5.0; }
            }

            /// <summary>
            /// Chips with internal state override this to clear it. The combinational chips keep
            /// nothing between steps.
            /// </summary>
            public virtual void Reset()
            {
            }

            /// <summary>
            /// Treats the chip as unpowered when VCC is less than 4.5 V above GND. With VCC at 5 V
            /// and GND at 0 V the chip runs, and with VCC at 4 V every output pin is forced low.
            /// The caller then skips its logic because this returns true. Internal state such as
            /// counts and edge memory stays as it was while the chip is off.
            /// </summary>
            protected bool SetOff(int vccPin, int gndPin, Pin[] pins)
            {
                double vgnd = pins[gndPin].Voltage;
                if (pins[vccPin].Voltage - vgnd < 4.5)
                {
                    // chip not powered up
                    var outputs = pins.Where(p => p.output);

                    foreach (var p in outputs)
                    {
                        p.value = false;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Packs four pin levels into a number, with a as bit 0 and d as bit 3. Levels a=1,
            /// b=0, c=1, d=0 give val 0, then 1 after c, then 2 after b, then 5 after a.
            /// </summary>
            protected static int Read4BitBinary(int a, int b, int c, int d, Pin[] pins)
            {
                int val = 0;
                val = val * 2 + (pins[d].value ? 1 : 0);
                val = val * 2 + (pins[c].value ? 1 : 0);
                val = val * 2 + (pins[b].value ? 1 : 0);
                val = val * 2 + (pins[a].value ? 1 : 0);
                return val;
            }

            /// <summary>
            /// Spreads the low four bits of val onto the pins, with a as bit 0. A val of 6 sets a
            /// low, b high, c high and d low, and higher bits are ignored.
            /// </summary>
            protected static void Write4BitBinary(int val, int a, int b, int c, int d, Pin[] pins)
            {
                pins[a].value = ((val & 1) != 0);
                pins[b].value = ((val & 2) != 0);
                pins[c].value = ((val & 4) != 0);
                pins[d].value = ((val & 8) != 0);
            }
            /// <summary>
            /// The three-bit version: a val of 5 sets a and c high and b low.
            /// </summary>
            protected static void Write3BitBinary(int val, int a, int b, int c, Pin[] pins)
            {
                pins[a].value = ((val & 1) != 0);
                pins[b].value = ((val & 2) != 0);
                pins[c].value = ((val & 4) != 0);
            }
        }

        #region ICs

        /// <summary>
        /// Single 2-input NOR gate in a 5-pin package. The output is high only when both inputs are
        /// low.
        /// </summary>
        private class IC741G02 : IC
        {
            public override string Description
            {
                get { return "Single 2-input NOR Gate"; }
            }

            public override int NumPins
            {
                get { return 5; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("B");
                pins[1] = new Pin("A");
                pins[2] = new Pin("GND");
                pins[3] = new Pin("Y") { output = true };
                pins[4] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                // The supply indexes come from the array length: 4 for VCC and 2 for GND.
                if (SetOff(pins.Length - 1, pins.Length - 3, pins))
                {
                    return;
                }
                pins[3].value = !pins[1].value && !pins[0].value;
            }
        }

        /// <summary>
        /// Four independent 2-input NOR gates. VCC is index 13 and GND is index 6, as in the other
        /// 14-pin chips here.
        /// </summary>
        private class IC7402 : IC
        {
            public override string Description
            {
                get { return "Quad 2-input NOR Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1Y") { output = true };
                pins[1] = new Pin("1A");
                pins[2] = new Pin("1B");
                pins[3] = new Pin("2Y") { output = true };
                pins[4] = new Pin("2A");
                pins[5] = new Pin("2B");
                pins[6] = new Pin("GND");
                pins[7] = new Pin("3A");
                pins[8] = new Pin("3B");
                pins[9] = new Pin("3Y") { output = true };
                pins[10] = new Pin("4A");
                pins[11] = new Pin("4B");
                pins[12] = new Pin("4Y") { output = true };
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[0].value = !pins[1].value && !pins[2].value;
                pins[3].value = !pins[4].value && !pins[5].value;
                pins[9].value = !pins[7].value && !pins[8].value;
                pins[12].value = !pins[10].value && !pins[11].value;
            }
        }

        /// <summary>
        /// Two 4-input NOR gates, each output high only when all four of its inputs are low. The NC
        /// pins are ordinary input pins that Execute never reads.
        /// </summary>
        private class IC744002 : IC
        {
            public override string Description
            {
                get { return "Dual 4-input NOR Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1Y") { output = true };
                pins[1] = new Pin("1A");
                pins[2] = new Pin("1B");
                pins[3] = new Pin("1C");
                pins[4] = new Pin("1D");
                pins[5] = new Pin("NC");
                pins[6] = new Pin("GND");
                pins[7] = new Pin("NC");
                pins[8] = new Pin("2A");
                pins[9] = new Pin("2B");
                pins[10] = new Pin("2C");
                pins[11] = new Pin("2D");
                pins[12] = new Pin("2Y") { output = true };
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[0].value = !pins[1].value && !pins[2].value && !pins[3].value && !pins[4].value;
                pins[12].value = !pins[8].value && !pins[9].value && !pins[10].value && !pins[11].value;
            }
        }

        /// <summary>
        /// Single 2-input OR gate. The non-short-circuit | gives the same result as || for
        /// booleans.
        /// </summary>
        private class IC741G32 : IC
        {
            public override string Description
            {
                get { return "Single 2-input OR Gate"; }
            }

            public override int NumPins
            {
                get { return 5; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("A");
                pins[1] = new Pin("B");
                pins[2] = new Pin("GND");
                pins[3] = new Pin("Y") { output = true };
                pins[4] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(4, 2, pins))
                {
                    return;
                }
                pins[3].value = pins[0].value | pins[1].value;
            }
        }

        /// <summary>
        /// Six inverters. The upper three pairs list the output before the input, so Execute pairs
        /// index 8 with output 7, 10 with 9, and 12 with 11.
        /// </summary>
        private class IC7404 : IC
        {
            public override string Description
            {
                get { return "Hex Inverter"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1Y") { output = true };
                pins[2] = new Pin("2A");
                pins[3] = new Pin("2Y") { output = true };
                pins[4] = new Pin("3A");
                pins[5] = new Pin("3Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("4Y") { output = true };
                pins[8] = new Pin("4A");
                pins[9] = new Pin("5Y") { output = true };
                pins[10] = new Pin("5A");
                pins[11] = new Pin("6Y") { output = true };
                pins[12] = new Pin("6A");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[1].value = !pins[0].value;
                pins[3].value = !pins[2].value;
                pins[5].value = !pins[4].value;
                pins[7].value = !pins[8].value;
                pins[9].value = !pins[10].value;
                pins[11].value = !pins[12].value;
            }
        }

        /// <summary>
        /// Six inverters with hysteresis that read each input's analog voltage instead of its
        /// thresholded level. The output falls only when the input rises above 1.7 V and rises only
        /// when the input falls below 0.9 V, and in between it keeps its previous value.
        /// </summary>
        private class IC7414 : IC
        {
            private const double VTP = 1.7;
            private const double VTM = 0.9;

            public override string Description
            {
                get { return "Hex Schmitt-trigger Inverter"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1Y") { output = true };
                pins[2] = new Pin("2A");
                pins[3] = new Pin("2Y") { output = true };
                pins[4] = new Pin("3A");
                pins[5] = new Pin("3Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("4Y") { output = true };
                pins[8] = new Pin("4A");
                pins[9] = new Pin("5Y") { output = true };
                pins[10] = new Pin("5A");
                pins[11] = new Pin("6Y") { output = true };
                pins[12] = new Pin("6A");
                pins[13] = new Pin("VCC");
            }

            /// <summary>
            /// Trace with the output high: an input at 1.2 V changes nothing, 1.8 V drives it low,
            /// a fall back to 1.0 V keeps it low, and 0.8 V drives it high again. The previous
            /// output level survives between steps because doStep never overwrites output pins.
            /// </summary>
            private static void ExecuteSchmittInverter(int a, int y, Pin[] pins)
            {
                double vin = pins[a].Voltage;
                bool lastOutput = pins[y].value;
                if (lastOutput && vin > VTP)
                {
                    pins[y].value = false;
                }
                else if (!lastOutput && vin < VTM)
                {
                    pins[y].value = true;
                }
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                ExecuteSchmittInverter(0, 1, pins);
                ExecuteSchmittInverter(2, 3, pins);
                ExecuteSchmittInverter(4, 5, pins);
                ExecuteSchmittInverter(8, 7, pins);
                ExecuteSchmittInverter(10, 9, pins);
                ExecuteSchmittInverter(12, 11, pins);
            }
        }

        /// <summary>
        /// Reuses the 7404 pinout and inverter logic and only raises the high output voltage to 15
        /// V.
        /// </summary>
        private class IC7416 : IC7404
        {
            public override string Description
            {
                get { return "Hex Inverter with High Voltage Output"; }
            }

            public override double HighOutputVoltage
            {
                get { return 15.0; }
            }
        }

        /// <summary>
        /// Reuses the 7404 pinout and logic, with high outputs driven at 30 V.
        /// </summary>
        private class IC7406 : IC7404
        {
            public override string Description
            {
                get { return "Hex Inverter with High Voltage Output"; }
            }

            public override double HighOutputVoltage
            {
                get { return 30.0; }
            }
        }

        /// <summary>
        /// Keeps the 7404 pinout and 30 V output but overrides Execute, so each output copies its
        /// input instead of inverting it.
        /// </summary>
        private class IC7407 : IC7404
        {
            public override string Description
            {
                get { return "Hex Buffer with High Voltage Output"; }
            }

            public override double HighOutputVoltage
            {
                get { return 30.0; }
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[1].value = pins[0].value;
                pins[3].value = pins[2].value;
                pins[5].value = pins[4].value;
                pins[7].value = pins[8].value;
                pins[9].value = pins[10].value;
                pins[11].value = pins[12].value;
            }
        }

        /// <summary>
        /// Inherits the 7407 buffer logic and pinout and lowers the high output voltage to 15 V.
        /// </summary>
        private class IC7417 : IC7407
        {
            public override string Description
            {
                get { return "Hex Buffer with High Voltage Output"; }
            }

            public override double HighOutputVoltage
            {
                get { return 15.0; }
            }
        }

        /// <summary>
        /// Single 2-input XOR gate. The output is high when exactly one input is high.
        /// </summary>
        private class IC741G86 : IC
        {
            public override string Description
            {
                get { return "Single 2-input XOR Gate"; }
            }

            public override int NumPins
            {
                get { return 5; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("B");
                pins[1] = new Pin("A");
                pins[2] = new Pin("GND");
                pins[3] = new Pin("Y") { output = true };
                pins[4] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(4, 2, pins))
                {
                    return;
                }
                pins[3].value = pins[1].value ^ pins[0].value;
            }
        }

        /// <summary>
        /// Four XOR gates, using the same pin layout as the 7408, 7432 and 7400 models.
        /// </summary>
        private class IC7486 : IC
        {
            public override string Description
            {
                get { return "Quad 2-input XOR Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2A");
                pins[4] = new Pin("2B");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("3Y") { output = true };
                pins[8] = new Pin("3A");
                pins[9] = new Pin("3B");
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[2].value = pins[0].value ^ pins[1].value;
                pins[5].value = pins[3].value ^ pins[4].value;
                pins[7].value = pins[8].value ^ pins[9].value;
                pins[10].value = pins[11].value ^ pins[12].value;
            }
        }

        /// <summary>
        /// Four AND gates. The 7438 and 7437 models inherit this pin layout.
        /// </summary>
        private class IC7408 : IC
        {
            public override string Description
            {
                get { return "Quad 2-input AND Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2A");
                pins[4] = new Pin("2B");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("3Y") { output = true };
                pins[8] = new Pin("3A");
                pins[9] = new Pin("3B");
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[2].value = pins[0].value && pins[1].value;
                pins[5].value = pins[3].value && pins[4].value;
                pins[7].value = pins[8].value && pins[9].value;
                pins[10].value = pins[11].value && pins[12].value;
            }
        }

        /// <summary>
        /// Four 2-input OR gates, using the shared quad-gate layout.
        /// </summary>
        private class IC7432 : IC
        {
            public override string Description
            {
                get { return "Quadruple 2-input OR Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2A");
                pins[4] = new Pin("2B");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("3Y") { output = true };
                pins[8] = new Pin("3A");
                pins[9] = new Pin("3B");
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[2].value = pins[0].value || pins[1].value;
                pins[5].value = pins[3].value || pins[4].value;
                pins[7].value = pins[8].value || pins[9].value;
                pins[10].value = pins[11].value || pins[12].value;
            }
        }

        /// <summary>
        /// Four 2-input NAND gates. This is also the chip a new or unreadable element falls back
        /// to.
        /// </summary>
        private class IC7400 : IC
        {
            public override string Description
            {
                get { return "Quadruple 2-input NAND Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2A");
                pins[4] = new Pin("2B");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("3Y") { output = true };
                pins[8] = new Pin("3A");
                pins[9] = new Pin("3B");
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[2].value = !(pins[0].value && pins[1].value);
                pins[5].value = !(pins[3].value && pins[4].value);
                pins[7].value = !(pins[8].value && pins[9].value);
                pins[10].value = !(pins[11].value && pins[12].value);
            }
        }

        /// <summary>
        /// Takes its pinout from the 7408 and its logic from the 7438, and only the description
        /// differs.
        /// </summary>
        private class IC7437 : IC7438
        {
            public override string Description
            {
                get { return "Quad 2-input NAND Buffer"; }
            }
        }

        /// <summary>
        /// Inherits the 7408 pin layout and replaces the logic. By De Morgan's law, !A || !B equals
        /// !(A &amp;&amp; B), so each output gives the NAND of its pair.
        /// </summary>
        private class IC7438 : IC7408
        {
            public override string Description
            {
                get { return "Quad 2-input NAND Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[2].value = !pins[0].value || !pins[1].value;
                pins[5].value = !pins[3].value || !pins[4].value;
                pins[7].value = !pins[8].value || !pins[9].value;
                pins[10].value = !pins[11].value || !pins[12].value;
            }
        }

        /// <summary>
        /// Three 3-input NAND gates. Gate 1's inputs are split across indexes 0, 1 and 12, with its
        /// output at 11.
        /// </summary>
        private class IC7410 : IC
        {
            public override string Description
            {
                get { return "Triple 3-input NAND Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("2A");
                pins[3] = new Pin("2B");
                pins[4] = new Pin("2C");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("3Y") { output = true };
                pins[8] = new Pin("3A");
                pins[9] = new Pin("3B");
                pins[10] = new Pin("3C");
                pins[11] = new Pin("1Y") { output = true };
                pins[12] = new Pin("1C");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[11].value = !(pins[0].value && pins[1].value && pins[12].value);
                pins[5].value = !(pins[2].value && pins[3].value && pins[4].value);
                pins[7].value = !(pins[8].value && pins[9].value && pins[10].value);
            }
        }

        /// <summary>
        /// One NAND gate over eight inputs: the output is low only when A through H are all high.
        /// The NC pins are never read.
        /// </summary>
        private class IC7430 : IC
        {
            public override string Description
            {
                get { return "8-input NAND Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("A");
                pins[1] = new Pin("B");
                pins[2] = new Pin("C");
                pins[3] = new Pin("D");
                pins[4] = new Pin("E");
                pins[5] = new Pin("F");
                pins[6] = new Pin("GND");
                pins[7] = new Pin("Y") { output = true };
                pins[8] = new Pin("NC");
                pins[9] = new Pin("NC");
                pins[10] = new Pin("G");
                pins[11] = new Pin("H");
                pins[12] = new Pin("NC");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[7].value = !(pins[0].value && pins[1].value && pins[2].value && pins[3].value && pins[4].value && pins[5].value && pins[10].value && pins[11].value);
            }
        }

        /// <summary>
        /// Two 4-input NAND gates. Their inputs skip the NC pins at indexes 2 and 10.
        /// </summary>
        private class IC7440 : IC
        {
            public override string Description
            {
                get { return "Dual 4-input NAND Buffer"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("NC");
                pins[3] = new Pin("1C");
                pins[4] = new Pin("1D");
                pins[5] = new Pin("1Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("2Y") { output = true };
                pins[8] = new Pin("2A");
                pins[9] = new Pin("2B");
                pins[10] = new Pin("NC");
                pins[11] = new Pin("2C");
                pins[12] = new Pin("2D");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[5].value = !(pins[0].value && pins[1].value && pins[3].value && pins[4].value);
                pins[7].value = !(pins[8].value && pins[9].value && pins[11].value && pins[12].value);
            }
        }

        /// <summary>
        /// Compares two 4-bit numbers and sets exactly one of A&gt;B, A=B and A&lt;B, except in the
        /// cascade cases described below.
        /// </summary>
        private class IC7485 : IC
        {
            public override string Description
            {
                get { return "4-bit Magnitude Comparator"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("B3");
                pins[1] = new Pin("I A<B");
                pins[2] = new Pin("I A=B");
                pins[3] = new Pin("I A>B");
                pins[4] = new Pin("A>B") { output = true };
                pins[5] = new Pin("A=B") { output = true };
                pins[6] = new Pin("A<B") { output = true };
                pins[7] = new Pin("GND");
                pins[8] = new Pin("B0");
                pins[9] = new Pin("A0");
                pins[10] = new Pin("B1");
                pins[11] = new Pin("A1");
                pins[12] = new Pin("A2");
                pins[13] = new Pin("B2");
                pins[14] = new Pin("A3");
                pins[15] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }

                // A is assembled from A3..A0 at indexes 14, 12, 11 and 9, and B from B3..B0 at
                // indexes 0, 13, 10 and 8. A=1010 and B=0111 give 10 against 7, so only A>B goes
                // high.
                int a = (pins[14].value ? 8 : 0) +
                        (pins[12].value ? 4 : 0) +
                        (pins[11].value ? 2 : 0) +
                        (pins[9].value ? 1 : 0);

                int b = (pins[0].value ? 8 : 0) +
                        (pins[13].value ? 4 : 0) +
                        (pins[10].value ? 2 : 0) +
                        (pins[8].value ? 1 : 0);

                if (a > b)
                {
                    pins[4].value = true;
                    pins[5].value = false;
                    pins[6].value = false;
                }
                else if (a < b)
                {
                    pins[4].value = false;
                    pins[5].value = false;
                    pins[6].value = true;
                }
                else
                {
                    // When the two numbers are equal, the cascade inputs decide. I A=B high gives
                    // only A=B. Otherwise I A>B alone gives A>B and I A<B alone gives A<B, both
                    // high gives all three outputs low, and both low gives A>B and A<B high
                    // together. For example, with a and b both 5, I A=B low and only I A>B high,
                    // the result is A>B.
                    bool iab = pins[3].value;
                    bool iaeb = pins[2].value;
                    bool ialb = pins[1].value;
                    if (iaeb)
                    {
                        pins[4].value = false;
                        pins[5].value = true;
                        pins[6].value = false;
                    }
                    else if (iab && !ialb)
                    {
                        pins[4].value = true;
                        pins[5].value = false;
                        pins[6].value = false;
                    }
                    else if (!iab && ialb)
                    {
                        pins[4].value = false;
                        pins[5].value = false;
                        pins[6].value = true;
                    }
                    else if (iab && ialb)
                    {
                        pins[4].value = false;
                        pins[5].value = false;
                        pins[6].value = false;
                    }
                    else if (!iab && !ialb)
                    {
                        pins[4].value = true;
                        pins[5].value = false;
                        pins[6].value = true;
                    }
                }
            }
        }

        /// <summary>
        /// Three 3-input OR gates. Gate 2's inputs are split across indexes 0, 1 and 7.
        /// </summary>
        private class IC744075 : IC
        {
            public override string Description
            {
                get { return "Triple 3-input OR Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("2A");
                pins[1] = new Pin("2B");
                pins[2] = new Pin("1A");
                pins[3] = new Pin("1B");
                pins[4] = new Pin("1C");
                pins[5] = new Pin("1Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("2C");
                pins[8] = new Pin("2Y") { output = true };
                pins[9] = new Pin("3Y") { output = true };
                pins[10] = new Pin("3A");
                pins[11] = new Pin("3B");
                pins[12] = new Pin("3C");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                pins[5].value = pins[2].value || pins[3].value || pins[4].value;
                pins[8].value = pins[0].value || pins[1].value || pins[7].value;
                pins[9].value = pins[10].value || pins[11].value || pins[12].value;
            }
        }

        /// <summary>
        /// Six 2-input OR gates in a 20-pin package, with GND at index 9 and VCC at index 19.
        /// </summary>
        private class IC74832 : IC
        {
            public override string Description
            {
                get { return "Hex 2-input OR Gate"; }
            }

            public override int NumPins
            {
                get { return 20; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2A");
                pins[4] = new Pin("2B");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("3A");
                pins[7] = new Pin("3B");
                pins[8] = new Pin("3Y") { output = true };
                pins[9] = new Pin("GND");
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("5Y") { output = true };
                pins[14] = new Pin("5A");
                pins[15] = new Pin("5B");
                pins[16] = new Pin("6Y") { output = true };
                pins[17] = new Pin("6A");
                pins[18] = new Pin("6B");
                pins[19] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(19, 9, pins))
                {
                    return;
                }
                pins[2].value = pins[0].value || pins[1].value;
                pins[5].value = pins[3].value || pins[4].value;
                pins[8].value = pins[6].value || pins[7].value;
                pins[10].value = pins[11].value || pins[12].value;
                pins[13].value = pins[14].value || pins[15].value;
                pins[16].value = pins[17].value || pins[18].value;
            }
        }

        /// <summary>
        /// Two AND-OR-invert gates. Gate 2 gives Y2 = NOT(A·B OR C·D) at index 5.
        /// </summary>
        private class IC7450 : IC
        {
            public override string Description
            {
                get { return "Dual 2-wide 2-input AND-OR Inverter Gate"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("2A");
                pins[2] = new Pin("2B");
                pins[3] = new Pin("2C");
                pins[4] = new Pin("2D");
                pins[5] = new Pin("2Y") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("1Y") { output = true };
                pins[8] = new Pin("1C");
                pins[9] = new Pin("1D");
                pins[10] = new Pin("1X");
                pins[11] = new Pin("1X") { lineOver = true };
                pins[12] = new Pin("1B");
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                // Gate 1 also reads the expander pair at indexes 10 and 11. When both are high, Y1
                // is forced high. When both are low, it is the plain AND-OR-invert of its two
                // products. In a mixed state, Y1 is additionally forced low whenever index 10 is
                // high. For example, with both products false, index 10 high and index 11 low, Y1
                // is low.
                bool a1 = pins[0].value && pins[12].value;
                bool b1 = pins[8].value && pins[9].value;
                bool p = pins[10].value;
                bool n = pins[11].value;
                if (p && n)
                    pins[7].value = true;
                else if (!p && !n)
                    pins[7].value = !a1 && !b1;
                else
                    pins[7].value = !a1 && !b1 && !p;

                bool a2 = pins[1].value && pins[2].value;
                bool b2 = pins[3].value && pins[4].value;
                pins[5].value = !a2 && !b2;
            }
        }

        /// <summary>
        /// Two independent 4-bit ripple counters. Each advances on a falling edge of its clock,
        /// which is drawn with an overbar, and is held at zero while its clear input is high.
        /// </summary>
        private class IC74393 : IC
        {
            public override string Description
            {
                get { return "Dual 4-bit Binary Counter"; }
            }

            public override int NumPins
            {
                get { return 14; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("CP1") { lineOver = true };
                pins[1] = new Pin("CLR1");
                pins[2] = new Pin("1QA") { output = true };
                pins[3] = new Pin("1QB") { output = true };
                pins[4] = new Pin("1QC") { output = true };
                pins[5] = new Pin("1QD") { output = true };
                pins[6] = new Pin("GND");
                pins[7] = new Pin("2QD") { output = true };
                pins[8] = new Pin("2QC") { output = true };
                pins[9] = new Pin("2QB") { output = true };
                pins[10] = new Pin("2QA") { output = true };
                pins[11] = new Pin("CLR2");
                pins[12] = new Pin("CP2") { lineOver = true };
                pins[13] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }

                bool cp;

                // A falling edge means the clock was high on the previous step and is low now.
                cp = _lastCp1 && !pins[0].value;
                if (pins[1].value) // master reset
                {
                    // Outputs are rewritten only when the count changes. This works because doStep
                    // leaves output values in place between steps.
                    if (_count1 != 0)
                    {
                        _count1 = 0;
                        Write4BitBinary(_count1, 2, 3, 4, 5, pins);
                    }
                }
                else if (cp)
                {
                    // The count wraps within four bits: 15 + 1 gives 16, and masking with 0x0F
                    // gives 0.
                    _count1 = (_count1 + 1) & 0x0F;
                    Write4BitBinary(_count1, 2, 3, 4, 5, pins);
                }

                cp = _lastCp2 && !pins[12].value;
                if (pins[11].value) // master reset
                {
                    if (_count2 != 0)
                    {
                        _count2 = 0;
                        // The second counter's bits are written from its QA pin at index 10 down
                        // to QD at index 7, matching its mirrored pin order.
                        Write4BitBinary(_count2, 10, 9, 8, 7, pins);
                    }
                }
                else if (cp)
                {
                    _count2 = (_count2 + 1) & 0x0F;
                    Write4BitBinary(_count2, 10, 9, 8, 7, pins);
                }

                // Both clock levels are saved after both counters are handled, so the next step
                // compares against this step's levels.
                _lastCp1 = pins[0].value;
                _lastCp2 = pins[12].value;
            }

            public override void Reset()
            {
                base.Reset();
                _count1 = _count2 = 0;
                _lastCp1 = _lastCp2 = false;
            }

            private int _count1;
            private int _count2;
            private bool _lastCp1;
            private bool _lastCp2;
        }

        /// <summary>
        /// An empty subclass that reuses the 74393 entirely, including its description, and differs
        /// only in its key.
        /// </summary>
        private class IC7468 : IC74393
        {
        }
        /// <summary>
        /// Another key for the same 74393 model, with no changes.
        /// </summary>
        private class IC7469 : IC74393
        {
        }

        /// <summary>
        /// An 8-stage shift register (_qs) feeding an 8-bit output latch (_q). Rising edges on SHCP
        /// shift the register and rising edges on STCP copy it into the latch. Latch bit 0 drives
        /// Q0 at index 14, bits 1 to 7 drive Q1..Q7 at indexes 0 to 6, and the last stage appears
        /// on Q7S at index 8. Shifting and storing happen only while OE is low and MR is high.
        /// </summary>
        private class IC74595 : IC
        {
            public override string Description
            {
                get { return "Serial-in Shift Register with Output Latches"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            /// <summary>
            /// Clears both banks and both edge memories. Pin directions changed by OE are not
            /// touched here.
            /// </summary>
            public override void Reset()
            {
                base.Reset();
                for (int i = 0; i != 8; i++)
                {
                    _q[i] = false;
                    _qs[i] = false;
                }
                _lastShcp = false;
                _lastStcp = false;
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("Q1") { output = true };
                pins[1] = new Pin("Q2") { output = true };
                pins[2] = new Pin("Q3") { output = true };
                pins[3] = new Pin("Q4") { output = true };
                pins[4] = new Pin("Q5") { output = true };
                pins[5] = new Pin("Q6") { output = true };
                pins[6] = new Pin("Q7") { output = true };
                pins[7] = new Pin("GND");
                pins[8] = new Pin("Q7S") { output = true };
                pins[9] = new Pin("MR") { lineOver = true };
                pins[10] = new Pin("SHCP");
                pins[11] = new Pin("STCP");
                pins[12] = new Pin("OE") { lineOver = true };
                pins[13] = new Pin("DS");
                pins[14] = new Pin("Q0") { output = true };
                pins[15] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }

                bool shcp = pins[10].value;
                // Rising-edge detection against the level saved at the end of the previous call.
                bool shcpe = !_lastShcp && shcp;

                bool stcp = pins[11].value;
                bool stcpe = !_lastStcp && stcp;

                // OE and MR are drawn with overbars, and the raw pin levels are used here. A high
                // oeNeg disables the parallel outputs, and a false mr means reset is asserted.
                bool oeNeg = pins[12].value;
                bool mr = pins[9].value;
                bool ds = pins[13].value;

                // With OE low and MR low, the shift stages and Q7S are cleared while the latch
                // keeps its value.
                if (!oeNeg && !mr) // async reset
                {
                    pins[8].value = false;
                    for (int i = 0; i != 8; i++)
                    {
                        _qs[i] = false;
                    }
                }
                // If STCP also rises during that reset, the cleared register is stored, so the
                // latch and every parallel output go low as well.
                if (stcpe && !oeNeg && !mr) // async reset
                {
                    // no need to execute STCP since all output pins go to zero
                    pins[8].value = false;
                    for (int i = 0; i != 8; i++)
                    {
                        _qs[i] = _q[i] = false;
                    }
                    for (int i = 0; i <= 6; i++)
                    {
                        pins[i].value = false;
                    }
                    pins[14].value = false;
                }
                // With OE high and MR low, the stages and Q7S are cleared and the seven-plus-one
                // parallel outputs are turned into inputs. NeedsAnalysis is raised only if one of
                // them was still an output, so that repeated steps in this state do not re-trigger
                // analysis.
                if (oeNeg && !mr) // OE=H, MR=L
                {
                    for (int i = 0; i != 8; i++)
                    {
                        _qs[i] = false;
                    }
                    pins[8].value = false;
                    // change outputs to Hi-Z
                    for (int i = 0; i <= 6; i++)
                    {
                        // Once these pins are inputs, doStep copies node voltages into them like
                        // any other input, and execute's recount drops their voltage sources.
                        NeedsAnalysis |= pins[i].output;
                        pins[i].output = false;
                        pins[i].value = false;
                    }
                    NeedsAnalysis |= pins[14].output;
                    pins[14].output = false;
                    pins[14].value = false;
                }
                // With OE low again, the parallel outputs drive the latch once more.
                if (!oeNeg && !pins[14].output)
                {
                    for (int i = 0; i <= 6; i++)
                    {
                        pins[i].output = true;
                        pins[i].value = _q[i + 1];
                    }
                    pins[14].output = true;
                    pins[14].value = _q[0];
                    // Analysis is always requested here because eight pins just became outputs
                    // again. execute then sees more outputs than sources and holds off driving
                    // them until the next stamp.
                    NeedsAnalysis = true;
                }

                if (shcpe && !oeNeg && mr)
                {
                    // Stages are shifted from the top down so that each one takes its neighbour's
                    // old value before it is overwritten. Stages 1,0,0,… with DS high become
                    // 1,1,0,….
                    for (int i = 7; i >= 1; i--)
                    {
                        _qs[i] = _qs[i - 1];
                    }
                    _qs[0] = ds;
                    pins[8].value = _qs[7];
                }
                // Storing copies all eight stages to the latch and shows them on the parallel
                // pins, with Q0 taken from latch bit 0.
                if (stcpe && !oeNeg && mr)
                {
                    for (int i = 0; i != 8; i++)
                    {
                        _q[i] = _qs[i];
                    }
                    for (int i = 0; i <= 6; i++)
                    {
                        pins[i].value = _q[i + 1];
                    }
                    pins[14].value = _q[0];
                }

                // store values
                _lastShcp = shcp;
                _lastStcp = stcp;
            }

            private bool _lastShcp;
            private bool _lastStcp;
            private bool[] _q = new bool[8];
            private bool[] _qs = new bool[8];
        }

        /// <summary>
        /// Two 4-to-1 multiplexers that share the select inputs SA (index 13) and SB (index 1) and
        /// each have their own active-low enable.
        /// </summary>
        private class IC74153 : IC
        {
            public override string Description
            {
                get { return "Dual 4-input Multiplexer"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("E1") { lineOver = true };
                pins[1] = new Pin("SB");
                pins[2] = new Pin("1C3");
                pins[3] = new Pin("1C2");
                pins[4] = new Pin("1C1");
                pins[5] = new Pin("1C0");
                pins[6] = new Pin("Y1") { output = true };
                pins[7] = new Pin("GND");
                pins[8] = new Pin("Y2") { output = true };
                pins[9] = new Pin("2C0");
                pins[10] = new Pin("2C1");
                pins[11] = new Pin("2C2");
                pins[12] = new Pin("2C3");
                pins[13] = new Pin("SA");
                pins[14] = new Pin("E2") { lineOver = true };
                pins[15] = new Pin("VCC");
            }

            /// <summary>
            /// The selected input index is s0 + 2·s1: SA high with SB low picks i1, and both high
            /// pick i3. A high enable pin forces the output low whatever the selects are.
            /// </summary>
            private static void ExecuteMultiplexer4(int s0, int s1, int e, int i0, int i1, int i2, int i3, int z, Pin[] pins)
            {
                bool va = pins[s0].value;
                bool vb = pins[s1].value;
                if (pins[e].value) // negative logic
                {
                    pins[z].value = false;
                    return;
                }
                if (!va && !vb)
                {
                    pins[z].value = pins[i0].value;
                }
                else if (va && !vb)
                {
                    pins[z].value = pins[i1].value;
                }
                else if (!va && vb)
                {
                    pins[z].value = pins[i2].value;
                }
                else if (va && vb)
                {
                    pins[z].value = pins[i3].value;
                }
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }
                // For half 1, the data inputs 1C0..1C3 sit at indexes 5 down to 2, so they are
                // passed in that reversed order.
                ExecuteMultiplexer4(13, 1, 0, 5, 4, 3, 2, 6, pins);
                ExecuteMultiplexer4(13, 1, 14, 9, 10, 11, 12, 8, pins);
            }
        }

        /// <summary>
        /// Four 2-to-1 multiplexers sharing the select S at index 0 and the active-low enable E at
        /// index 14. S low passes A and S high passes B.
        /// </summary>
        private class IC74157 : IC
        {
            public override string Description
            {
                get { return "Quad 2-input Multiplexer"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("S");
                pins[1] = new Pin("A1");
                pins[2] = new Pin("B1");
                pins[3] = new Pin("Y1") { output = true };
                pins[4] = new Pin("A2");
                pins[5] = new Pin("B2");
                pins[6] = new Pin("Y2") { output = true };
                pins[7] = new Pin("GND");
                pins[8] = new Pin("Y3") { output = true };
                pins[9] = new Pin("B3");
                pins[10] = new Pin("A3");
                pins[11] = new Pin("Y4") { output = true };
                pins[12] = new Pin("B4");
                pins[13] = new Pin("A4");
                pins[14] = new Pin("E") { lineOver = true };
                pins[15] = new Pin("VCC");
            }

            private static void ExecuteMultiplexer2(int s, int e, int a, int b, int y, Pin[] pins)
            {
                bool vs = pins[s].value;
                if (pins[e].value) // negative logic
                {
                    pins[y].value = false;
                    return;
                }
                if (!vs)
                {
                    pins[y].value = pins[a].value;
                }
                else if (vs)
                {
                    pins[y].value = pins[b].value;
                }
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }
                ExecuteMultiplexer2(0, 14, 1, 2, 3, pins);
                ExecuteMultiplexer2(0, 14, 4, 5, 6, pins);
                // Groups 3 and 4 list B before A on the package, so A3 is index 10 and A4 is index
                // 13.
                ExecuteMultiplexer2(0, 14, 10, 9, 8, pins);
                ExecuteMultiplexer2(0, 14, 13, 12, 11, pins);
            }
        }
        /// <summary>
        /// An 8-to-3 priority encoder with active-low data inputs and outputs. A2..A1..A0 give the
        /// complement of the highest-numbered low input.
        /// </summary>
        private class IC74148 : IC
        {
            public override string Description
            {
                get { return "8-line to 3-line Priority Encoder"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("4");
                pins[1] = new Pin("5");
                pins[2] = new Pin("6");
                pins[3] = new Pin("7");
                pins[4] = new Pin("EI");
                pins[5] = new Pin("A2") { output = true };
                pins[6] = new Pin("A1") { output = true };
                pins[7] = new Pin("GND");
                pins[8] = new Pin("A0") { output = true };
                pins[9] = new Pin("0");
                pins[10] = new Pin("1");
                pins[11] = new Pin("2");
                pins[12] = new Pin("3");
                pins[13] = new Pin("GS") { output = true };
                pins[14] = new Pin("EO") { output = true };
                pins[15] = new Pin("VCC");
            }

            /// <summary>
            /// Scratch buffer reused on every call, indexed by input number 0 to 7.
            /// </summary>
            private readonly bool[] _inputs = new bool[8];

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }
                // EI high disables the chip, setting A2..A0, GS and EO all high.
                if (pins[4].value)
                {
                    // Write3BitBinary takes its bits in order A0 (index 8), A1 (index 6), A2
                    // (index 5).
                    Write3BitBinary(7, 8, 6, 5, pins);
                    pins[13].value = true; // GS
                    pins[14].value = true; // EO
                    return;
                }

                _inputs[0] = pins[9].value;
                _inputs[1] = pins[10].value;
                _inputs[2] = pins[11].value;
                _inputs[3] = pins[12].value;
                _inputs[4] = pins[0].value;
                _inputs[5] = pins[1].value;
                _inputs[6] = pins[2].value;
                _inputs[7] = pins[3].value;

                int count = 0;
                // Counts the high inputs from 7 downward until the first low one, which gives 7
                // minus the highest active input. If only input 5 is low, 7 and 6 are high, the
                // count is 2, and the outputs read 010.
                for (int i = 7; i >= 0; --i)
                {
                    if (!_inputs[i])
                    {
                        break;
                    }
                    count++;
                }
                // No low input at all leaves every output high except EO, which goes low.
                if (count == 8)
                {
                    // GS is inactive
                    Write3BitBinary(7, 8, 6, 5, pins);
                    pins[13].value = true; // GS
                    pins[14].value = false; // EO
                    return;
                }
                Write3BitBinary(count, 8, 6, 5, pins);
                pins[13].value = false; // GS
                pins[14].value = true; // EO
            }
        }

        /// <summary>
        /// A synchronous 4-bit counter. On each rising clock edge, the highest-priority control
        /// applies: CLR low clears, then LOAD low loads A..D, then ENP and ENT both high count up.
        /// </summary>
        private class IC74163 : IC
        {
            public override string Description
            {
                get { return "Synchronous 4-bit Counter"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("CLR") { lineOver = true };
                pins[1] = new Pin("") { clock = true };
                pins[2] = new Pin("A");
                pins[3] = new Pin("B");
                pins[4] = new Pin("C");
                pins[5] = new Pin("D");
                pins[6] = new Pin("ENP");
                pins[7] = new Pin("GND");
                pins[8] = new Pin("LOAD") { lineOver = true };
                pins[9] = new Pin("ENT");
                pins[10] = new Pin("QD") { output = true };
                pins[11] = new Pin("QC") { output = true };
                pins[12] = new Pin("QB") { output = true };
                pins[13] = new Pin("QA") { output = true };
                pins[14] = new Pin("RCO") { output = true };
                pins[15] = new Pin("VCC");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }
                bool cp = pins[1].value;
                if (cp && !_lastCp)
                {
                    if (!pins[0].value)
                    {
                        _count = 0;
                    }
                    else if (!pins[8].value)
                    {
                        // The parallel data is read with A as bit 0, so A=1, B=1, C=0, D=0 loads
                        // 3.
                        _count = Read4BitBinary(2, 3, 4, 5, pins);
                    }
                    else if (pins[6].value && pins[9].value)
                    {
                        // The count is kept in five bits while only the low four reach the pins.
                        // From 15, an increment stores 16, which shows as 0000, and 31 wraps to 0.
                        _count = (_count + 1) & 0x1F;
                    }
                }
                // Outputs are rewritten on every step, with QA at index 13 as bit 0 down to QD at
                // index 10.
                Write4BitBinary(_count, 13, 12, 11, 10, pins);
                // The ripple carry output is high when all four written outputs and ENT are high.
                pins[14].value = pins[10].value && pins[11].value && pins[12].value && pins[13].value && pins[9].value;
                _lastCp = cp;
            }

            /// <summary>
            /// Zeroes the count and the edge memory, so the first step after a reset that sees the
            /// clock high counts as a rising edge.
            /// </summary>
            public override void Reset()
            {
                base.Reset();
                _count = 0;
                _lastCp = false;
            }

            private bool _lastCp;
            private int _count;
        }

        /// <summary>
        /// An 8-bit shift register with parallel load. A rising edge on either CP1 or CP2 counts as
        /// a clock. Only the last stage is visible, on Q7 at index 12.
        /// </summary>
        private class IC74166 : IC
        {
            public override string Description
            {
                get { return "8-bit Shift Register"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("DS");
                pins[1] = new Pin("P0");
                pins[2] = new Pin("P1");
                pins[3] = new Pin("P2");
                pins[4] = new Pin("P3");
                pins[5] = new Pin("CP2");
                pins[6] = new Pin("CP1");
                pins[7] = new Pin("GND");
                pins[8] = new Pin("MR") { lineOver = true };
                pins[9] = new Pin("P4");
                pins[10] = new Pin("P5");
                pins[11] = new Pin("P6");
                pins[12] = new Pin("Q7") { output = true };
                pins[13] = new Pin("P7");
                pins[14] = new Pin("PE") { lineOver = true };
                pins[15] = new Pin("VCC");
            }

            private bool _lastCp1;
            private bool _lastCp2;
            private bool[] _q = new bool[8];

            public override void Reset()
            {
                base.Reset();
                for (int i = 0; i != 8; i++)
                {
                    _q[i] = false;
                }
                _lastCp1 = _lastCp2 = false;
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }

                bool cp1 = pins[6].value;
                bool cp2 = pins[5].value;
                // An edge on either clock input is enough. Both levels are saved at the end of
                // every powered step.
                bool cp = (!_lastCp1 && cp1) || (!_lastCp2 && cp2);

                // MR is active low and clears every stage, with no clock edge needed.
                if (!pins[8].value) // asynch reset, active low
                {
                    for (int i = 0; i != 8; i++)
                    {
                        _q[i] = false;
                    }
                }
                else if (!pins[14].value && cp) // load
                {
                    _q[0] = pins[1].value;
                    _q[1] = pins[2].value;
                    _q[2] = pins[3].value;
                    _q[3] = pins[4].value;
                    _q[4] = pins[9].value;
                    _q[5] = pins[10].value;
                    _q[6] = pins[11].value;
                    _q[7] = pins[13].value;
                }
                else if (pins[14].value) // shift
                {
                    // With PE high, each clock edge moves every stage up one, top down, and takes
                    // DS into stage 0.
                    if (cp)
                    {
                        for (int i = 7; i >= 1; i--)
                        {
                            _q[i] = _q[i - 1];
                        }
                        _q[0] = pins[0].value;
                    }
                }
                // Q7 is refreshed on every powered step, whichever branch ran.
                pins[12].value = _q[7];

                // store values
                _lastCp1 = cp1;
                _lastCp2 = cp2;
            }
        }

        /// <summary>
        /// Four D flip-flops, each with a true and an inverted output, sharing a clock and an
        /// active-low master reset.
        /// </summary>
        private class IC74175 : IC
        {
            /// <summary>
            /// The clock level from the previous powered step, used to detect a rising edge.
            /// </summary>
            private bool _lastCp;

            public override void Reset()
            {
                base.Reset();
                _lastCp = false;
            }

            public override string Description
            {
                get { return "Quad D Flip-flops"; }
            }

            public override int NumPins
            {
                get { return 16; }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("MR") { lineOver = true };
                pins[1] = new Pin("Q0") { output = true };
                pins[2] = new Pin("Q0") { lineOver = true, output = true };
                pins[3] = new Pin("D0");
                pins[4] = new Pin("D1");
                pins[5] = new Pin("Q1") { lineOver = true, output = true };
                pins[6] = new Pin("Q1") { output = true };
                pins[7] = new Pin("GND");
                pins[8] = new Pin("CP");
                pins[9] = new Pin("Q2") { output = true };
                pins[10] = new Pin("Q2") { lineOver = true, output = true };
                pins[11] = new Pin("D2");
                pins[12] = new Pin("D3");
                pins[13] = new Pin("Q3") { lineOver = true, output = true };
                pins[14] = new Pin("Q3") { output = true };
                pins[15] = new Pin("VCC");
            }

            /// <summary>
            /// Sets Q from D and then the inverted output from the new Q, so the pair always
            /// disagree.
            /// </summary>
            private static void ExecuteDFlipFlop(int d, int q, int qn, Pin[] pins)
            {
                pins[q].value = pins[d].value;
                pins[qn].value = !pins[q].value;
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }
                bool cp = pins[8].value;
                // While MR is low, every output pin is set to its own overbar flag, so each Q goes
                // low and each inverted Q goes high.
                if (!pins[0].value)
                {
                    for (int i = 0; i < pins.Length; i++)
                    {
                        if (pins[i] != null && pins[i].output)
                        {
                            pins[i].value = pins[i].lineOver;
                        }
                    }
                }
                else if (!_lastCp)
                {
                    // Data is captured only on a step where the clock was low before and is high
                    // now. The D-to-output pairs follow the package layout: D0 to 1 and 2, D1 to 6
                    // and 5, D2 to 9 and 10, D3 to 14 and 13.
                    if (cp)
                    {
                        ExecuteDFlipFlop(3, 1, 2, pins);
                        ExecuteDFlipFlop(4, 6, 5, pins);
                        ExecuteDFlipFlop(11, 9, 10, pins);
                        ExecuteDFlipFlop(12, 14, 13, pins);
                    }
                }
                _lastCp = cp;
            }
        }

        #endregion

        /// <summary>
        /// Edit field 0 is the chip picker. It lists every registered chip as "key description",
        /// sorted, and preselects the current chip.
        /// </summary>
        public override EditInfo getEditInfo(int n)
        {
            if (n == 0)
            {
                EditInfo ei = new EditInfo("IC");
                ei.Choice = new Choice();
                foreach (KeyValuePair<string, Type> k in _icTypes)
                {
                    // Each entry is built from a fresh instance, so it has the form "key
                    // description" and begins with the same key that MakeIC accepts.
                    ei.Choice.Add(ICEditName(k.Value));
                }
                ei.Choice.Sort();

                if (_ic != null)
                {
                    // The selection uses the same formatting as the list entries, so the text
                    // matches one of them exactly.
                    ei.Choice.SelectedItem = ICEditName(_ic.GetType());
                }
                ei.NeedsNewDialog = true;

                return ei;
            }
            return base.getEditInfo(n);
        }

        /// <summary>
        /// Field 0 replaces the chip, and other fields go to the base element.
        /// </summary>
        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 0)
            {
                ei.NeedsNewDialog = true;
                // The key is the text before the first space: "7400 Quadruple 2-input NAND Gate"
                // gives "7400".
                string s = ei.Choice.SelectedItem.Split(' ')[0];
                // Always a new instance, so counters and registers start cleared. Pins and points
                // are then rebuilt because the pin count and layout depend on the chip.
                _ic = MakeIC(s);
                SetupPins();
                UpdatePoints();
            }
            else
                base.setEditValue(n, ei);
        }

        /// <summary>
        /// Name and Description are instance members, so a throwaway instance of the type is
        /// created just to read them.
        /// </summary>
        private static string ICEditName(Type t)
        {
            IC ic = (IC)Activator.CreateInstance(t);
            return ic.Name + " " + ic.Description;
        }

        /// <summary>
        /// The current chip model. It holds that chip's internal state, and it is null only when no
        /// registered key matched.
        /// </summary>
        private IC _ic;
        /// <summary>
        /// The registry filled by the static constructor, mapping each chip key to its class.
        /// </summary>
        private static Dictionary<string, Type> _icTypes;
        /// <summary>
        /// The number of output pins that have voltage sources, as reported to the circuit. execute
        /// updates it when a chip changes pin directions.
        /// </summary>
        private int _numVoltSources;
        /// <summary>
        /// True from the moment outputs outnumber their assigned sources until the next stamp.
        /// While it is set, doStep drives no outputs.
        /// </summary>
        private bool _sourcesPending;
        /// <summary>
        /// The number of posts, always equal to the length of the pin array.
        /// </summary>
        private int _postCount;
    }
}
