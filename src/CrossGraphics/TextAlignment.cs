namespace CrossGraphics
{
	/// <summary>
	/// Where text sits across the width of its rectangle.
	/// </summary>
	public enum TextAlignment
	{
		Left,
		Center,
	}
}
