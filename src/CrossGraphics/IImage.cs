namespace CrossGraphics
{
	/// <summary>
	/// An image loaded by the IGraphics that draws it; only that surface knows its contents.
	/// </summary>
	public interface IImage
	{
	}
}
