/*
 * Converts a CrossGraphics colour to a Silverlight solid brush, casting each channel to a byte.
 */
using System.Windows.Media;

namespace CrossGraphics
{
	public static class SilverlightColorEx
	{
		public static SolidColorBrush GetBrush (this Color color)
		{
			return new SolidColorBrush (System.Windows.Media.Color.FromArgb (
				(byte)color.Alpha, (byte)color.Red, (byte)color.Green, (byte)color.Blue));
		}
	}
}
