namespace CrossGraphics
{
	/// <summary>
	/// An immutable colour with 0-255 red, green, blue and alpha (255 is opaque). It is a class, so
	/// null can mean "no colour".
	/// </summary>
	public class Color
	{
		public int Red { get; private set; }
		public int Green { get; private set; }
		public int Blue { get; private set; }
		public int Alpha { get; private set; }

		public Color (int red, int green, int blue)
			: this (red, green, blue, 255)
		{
		}

		public Color (int red, int green, int blue, int alpha)
		{
			Red = red;
			Green = green;
			Blue = blue;
			Alpha = alpha;
		}

		/// <summary>
		/// The same colour with another alpha; this one is left as it is.
		/// </summary>
		public Color WithAlpha (int alpha)
		{
			return new Color (Red, Green, Blue, alpha);
		}
	}
}
