/*
 * Models a JK flip-flop chip with five pins: J, a clock input drawn with a bubble, K, and the
 * complementary outputs Q and Q with an overline. Each execute call compares the clock pin with
 * lastClock from the previous call. On a falling edge, J and K decide whether Q holds, sets,
 * resets or toggles, and the overlined output is always written as the complement of Q.
 */
using Circuit;

namespace Circuit.Elements
{
    public class   JKFlipFlopElm : ChipElm 
    {
        public override string DescriptionText
        {
            get
            {
                return "Used to store state information.";
            }
        }

        public override string WikipediaUrl
        {
            get
            {
                return "http://en.wikipedia.org/wiki/Flip-flop_(electronics)#JK_flip-flop";
            }
        }

        public JKFlipFlopElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
		: base (sim, xa, ya, xb, yb, f, st) {
	    // Sets the overlined output to the complement of Q once the base constructor has run, so
	    // the pair starts out consistent.
	    pins[4].value = !pins[3].value;
	}
	public override string getChipName() { return "JK Flip-flop"; }
	protected override void CreatePins() {
	    // Two columns by three rows, enough for pin positions 0 to 2 on the west and east sides.
	    sizeX = 2; sizeY = 3;
	    pins = new Pin[5];
	    pins[0] = new Pin(0, SIDE_W, "J");
	    pins[1] = new Pin(1, SIDE_W, "");
	    pins[1].clock = true;
	    pins[1].bubble = true;
	    pins[2] = new Pin(2, SIDE_W, "K");
	    pins[3] = new Pin(0, SIDE_E, "Q"); pins[3].output = true;
	    // Sits at position 2 on the east side, opposite K. The lineOver flag draws its Q label
	    // with a bar, marking the inverted output.
	    pins[4] = new Pin(2, SIDE_E, "Q"); pins[4].output = true;
	    pins[4].lineOver = true;
	}
	public override int getPostCount() { return 5; }
        /// <summary>
        /// Two voltage sources, matching the two pins marked as outputs.
        /// </summary>
        public override int getVoltageSourceCount() { return 2; }
    protected override void execute()
    {
        // A falling edge means the clock was high on the previous call and is low now. For
        // example, J=1 and K=1 with Q=0 gives Q=1 and an inverted output of 0.
        if (!pins[1].value && lastClock) {
            bool q = pins[3].value;
            if (pins[0].value) {
                if (pins[2].value) {
                    q = !q;
                } else {
                    q = true;
                }
            } else if (pins[2].value) {
                q = false;
            }
            pins[3].value = q;
            pins[4].value = !q;
        }
        // Recorded on every call, not only on edges, so the next call can detect the high-to-low
        // change.
        lastClock = pins[1].value;
    }

        public override int GetTypeId()
        {
            return 156;
        }
    }
}
