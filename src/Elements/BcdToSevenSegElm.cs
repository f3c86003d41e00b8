/*
 * Converts a 4-bit input code into seven segment outputs. Pins 0 to 3 are inputs on the west side.
 * Pins 4 to 10 are the outputs a to g on the east side. ChipElm's doStep reads the inputs as logic
 * levels, calls execute, and drives each output to 5 V or 0 V. Every code from 0 to 15 lights its
 * own listed set of segments.
 */
using System;
using System.Text;
using CrossGraphics;

namespace Circuit.Elements
{
    public class BcdToSevenSegElm : ChipElm
    {
        /// <summary>
        /// These constants index _outs and the segment outputs a to g; they are not the input pins
        /// labelled A to D.
        /// </summary>
        private const int A = 0;
        private const int B = 1;
        private const int C = 2;
        private const int D = 3;
        private const int E = 4;
        private const int F = 5;
        private const int G = 6;

        public override string DescriptionText { get { return "7448 BCD to 7-segment decoder/driver with Internal Pullups."; } }
        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/List_of_7400_series_integrated_circuits"; } }

        /// <summary>
        /// Segment states for one execute call, copied to pins 4 to 10 at its end.
        /// </summary>
        private bool[] _outs = new bool[7];

        static string[] _inNames = new String[] { "D", "C", "B", "A" };
        static string[] _outNames = new String[] { "a", "b", "c", "d", "e", "f", "g" };

        public BcdToSevenSegElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base(sim, xa, ya, xb, yb, f, st)
        {
        }
        public override String getChipName() { return "BCD to 7-Segment Decoder"; }
        /// <summary>
        /// Because this returns false, the base constructor reads no bit count or saved output
        /// states, and dump writes none.
        /// </summary>
        protected override bool needsBits() { return false; }
        protected override void CreatePins()
        {
            sizeX = 2;
            sizeY = 7;
            // getPostCount gives 11 pins: inputs at rows 0 to 3 and outputs at rows 0 to 6, which
            // is why sizeY is 7.
            pins = new Pin[getPostCount()];
            for (int i = 0; i < 4; i++)
                pins[i] = new Pin(i, SIDE_W, _inNames[i]);
            for (int i = 4; i < 11; i++)
            {
                pins[i] = new Pin(i - 4, SIDE_E, _outNames[i - 4]);
                pins[i].output = true;
            }
        }
        protected override void execute()
        {
            int i = 0, j;
            bool val;
            // Pin 0 (D) is shifted in first, so it ends up as the most significant bit. For
            // example D=0, C=1, B=0, A=1 gives i = 5, which lights a, c, d, f and g.
            for (j = 0; j != 4; j++)
            {
                val = pins[j].value;
                i <<= 1;
                i |= (val ? 1 : 0);
            }
            // i is index of number to display
            for (j = 0; j != 7; j++)
                _outs[j] = false;
            switch (i)
            {
                case 0:
                    _outs[A] = _outs[B] = _outs[C] = _outs[D] = _outs[E] = _outs[F] = true;
                    break;
                case 1:
                    _outs[B] = _outs[C] = true;
                    break;
                case 2:
                    _outs[A] = _outs[B] = _outs[D] = _outs[E] = _outs[G] = true;
                    break;
                case 3:
                    _outs[A] = _outs[B] = _outs[C] = _outs[D] = _outs[G] = true;
                    break;
                case 4:
                    _outs[B] = _outs[C] = _outs[F] = _outs[G] = true;
                    break;
                case 5:
                    _outs[A] = _outs[C] = _outs[D] = _outs[F] = _outs[G] = true;
                    break;
                case 6:
                    _outs[A] = _outs[C] = _outs[D] = _outs[E] = _outs[F] = _outs[G] = true;
                    break;
                case 7:
                    _outs[A] = _outs[B] = _outs[C] = true;
                    break;
                case 8:
                    _outs[A] = _outs[B] = _outs[C] = _outs[D] = _outs[E] = _outs[F] = _outs[G] = true;
                    break;
                case 9:
                    _outs[A] = _outs[B] = _outs[C] = _outs[F] = _outs[G] = true;
                    break;
                case 10:
                    _outs[A] = _outs[B] = _outs[C] = _outs[E] = _outs[F] = _outs[G] = true;
                    break;
                case 11:
                    _outs[C] = _outs[D] = _outs[E] = _outs[F] = _outs[G] = true;
                    break;
                case 12:
                    _outs[A] = _outs[D] = _outs[E] = _outs[F] = true;
                    break;
                case 13:
                    _outs[B] = _outs[C] = _outs[D] = _outs[E] = _outs[G] = true;
                    break;
                case 14:
                    _outs[A] = _outs[D] = _outs[E] = _outs[F] = _outs[G] = true;
                    break;
                case 15:
                    _outs[A] = _outs[E] = _outs[F] = _outs[G] = true;
                    break;
            }
            for (j = 0; j != 7; j++)
                pins[j + 4].value = _outs[j];
        }
        /// <summary>
        /// One voltage source per output pin, matching the seven output pins that ChipElm drives.
        /// </summary>
        public override int getVoltageSourceCount() { return 7; }
        public override int getPostCount() { return 11; }
        public override int GetTypeId() { return 202; }
    }
}
