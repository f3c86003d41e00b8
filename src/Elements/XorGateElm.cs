/*
 * A logic gate whose output is the exclusive OR of all its inputs, reusing the input handling and
 * construction of the OR gate it extends.
 */
namespace Circuit.Elements
{
    public class XorGateElm : OrGateElm
    {
        public override string DescriptionText { get { return "Logic gate which implements logical exclusive disjunction."; } }
        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Xor_gate"; } }
                
        public XorGateElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        { }

        protected override string getGateName() { return "XOR Gate"; }

        protected override bool calcFunction()
        {
            int i;
            bool f = false;
            // Folding with ^= makes the result true exactly when an odd number of inputs are high.
            // Three high inputs give true, two give false, and no inputs give false.
            for (i = 0; i != inputCount; i++)
                f ^= getInput(i);
            return f;
        }

        public override int GetTypeId()
        {
            return 154;
        }
    }
}
