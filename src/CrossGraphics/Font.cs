namespace CrossGraphics
{
	/// <summary>
	/// A font request: a family, a size in pixels and a weight. The IGraphics that draws with it
	/// picks the nearest face it has.
	/// </summary>
	public class Font
	{
		/// <summary>
		/// The family name standing for the platform's own user-interface font.
		/// </summary>
		const string SystemFamily = "System";

		public string FontFamily { get; private set; }
		public int Size { get; private set; }
		public bool IsBold { get; private set; }

		public Font (string fontFamily, int size)
			: this (fontFamily, size, false)
		{
		}

		Font (string fontFamily, int size, bool isBold)
		{
			FontFamily = fontFamily;
			Size = size;
			IsBold = isBold;
		}

		public static Font FromName (string name, int size)
		{
			return new Font (name, size);
		}

		public static Font SystemFontOfSize (int size)
		{
			return new Font (SystemFamily, size);
		}

		public static Font BoldSystemFontOfSize (int size)
		{
			return new Font (SystemFamily, size, true);
		}
	}
}
