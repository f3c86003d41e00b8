/*
 * Reuses the AND gate's outline and evaluation as a NAND gate, differing only in its name, type id
 * and inverting flag.
 */
namespace Circuit.Elements
{
	public class NandGateElm : AndGateElm
	{		
		public override string DescriptionText
		{
			get
			{
				return "Logic gate which is the opposite of the digital AND gate.";
			}
		}

		public override string WikipediaUrl
		{
			get
			{
				return "http://en.wikipedia.org/wiki/Nand_gate";
			}
		}

		public NandGateElm (CirSim sim, int xa, int ya, int xb, int yb, int f,
					   StringTokenizer st) 
			: base(sim, xa, ya, xb, yb, f, st) 
		{
			
		}
		/// <summary>
		/// Makes the AND outline add the small circle and move the output lead outward.
		/// </summary>
		protected override bool isInverting() { return true; }
		protected override string getGateName() { return "NAND Gate"; }

		public override int GetTypeId()
		{
			return (int)ElementType.NandGate;
		}
	}
}
