namespace Circuit
{
	/// <summary>
	/// Ties a node to an element: num is the element's post number, or its post count plus the
	/// index for an internal node.
	/// </summary>
	public class CircuitNodeLink
	{
		public int num;
		public CircuitElm elm;
	}
}
