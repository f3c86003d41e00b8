namespace Circuit
{
	/// <summary>
	/// Snapshot of simple connections for restoring
	/// </summary>
	class SimpleConnection
	{
		/// <summary>
		/// Pairs Post of Element with OtherPost of OtherElement, at Point.
		/// </summary>
		public CircuitElm Element;

		public int Post;

		public CircuitElm OtherElement;

		public int OtherPost;

		public CircuitPoint Point;
	}
}
