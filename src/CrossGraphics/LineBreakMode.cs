namespace CrossGraphics
{
	/// <summary>
	/// What happens to text that does not fit its rectangle.
	/// </summary>
	public enum LineBreakMode
	{
		/// <summary>
		/// The text stays on one line and is cut off at the rectangle's edges.
		/// </summary>
		Clip,
	}
}
