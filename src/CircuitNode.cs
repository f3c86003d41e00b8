using System.Collections.Generic;

namespace Circuit
{
	/// <summary>
	/// One node of the analysed circuit: the place where posts meet, and the element posts linked
	/// to it. Internal nodes belong to a single element and have no place on the canvas.
	/// </summary>
	public class CircuitNode
	{
		public int X;
		public int Y;
		public List<CircuitNodeLink> links;
		public bool IsInternal;

		public CircuitNode()
		{
			links = new List<CircuitNodeLink>();
		}
	}
}
