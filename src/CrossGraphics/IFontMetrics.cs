namespace CrossGraphics
{
	/// <summary>
	/// Text measurements for one font, in pixels.
	/// </summary>
	public interface IFontMetrics
	{
		float StringWidth (string s);

		/// <summary>
		/// The height of one line of text.
		/// </summary>
		float Height { get; }
	}
}
