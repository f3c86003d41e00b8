/*
 * Shared Color instances, one per name, created once when the class is first used; Color is
 * immutable, so any drawing code can pass the same instance to SetColor.
 */
namespace CrossGraphics
{
	/// <summary>
	/// Opaque named colours. DarkGray is darker than Gray, and LightGray lighter.
	/// </summary>
	public static class Colors
	{
		public static readonly Color Black = new Color (0, 0, 0);
		public static readonly Color White = new Color (255, 255, 255);
		/// <summary>
		/// The three grays split 0-255 into quarters: 64, 128 and 192 on every channel.
		/// </summary>
		public static readonly Color DarkGray = new Color (64, 64, 64);
		public static readonly Color Gray = new Color (128, 128, 128);
		public static readonly Color LightGray = new Color (192, 192, 192);
		public static readonly Color Red = new Color (255, 0, 0);
		public static readonly Color Green = new Color (0, 255, 0);
		public static readonly Color Blue = new Color (0, 0, 255);
		public static readonly Color Yellow = new Color (255, 255, 0);
	}
}
