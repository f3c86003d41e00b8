using System.Drawing;

namespace CrossGraphics
{
	/// <summary>
	/// IGraphics calls that take System.Drawing rectangles and points, and text drawn in a given
	/// font. A font passed here stays set on g afterwards.
	/// </summary>
	public static class GraphicsEx
	{
		public static void FillOval (this IGraphics g, RectangleF r)
		{
			g.FillOval (r.X, r.Y, r.Width, r.Height);
		}

		public static void DrawOval (this IGraphics g, RectangleF r, float w)
		{
			g.DrawOval (r.X, r.Y, r.Width, r.Height, w);
		}

		public static void FillRoundedRect (this IGraphics g, RectangleF r, float radius)
		{
			g.FillRoundedRect (r.X, r.Y, r.Width, r.Height, radius);
		}

		public static void DrawRoundedRect (this IGraphics g, RectangleF r, float radius, float w)
		{
			g.DrawRoundedRect (r.X, r.Y, r.Width, r.Height, radius, w);
		}

		public static void DrawString (this IGraphics g, string s, PointF p)
		{
			g.DrawString (s, p.X, p.Y);
		}

		public static void DrawString (this IGraphics g, string s, PointF p, Font font)
		{
			g.SetFont (font);
			g.DrawString (s, p.X, p.Y);
		}

		/// <summary>
		/// Draws s left-aligned at the top of frame, cut off at its edges.
		/// </summary>
		public static void DrawString (this IGraphics g, string s, RectangleF frame, Font font)
		{
			DrawString (g, s, frame, font, LineBreakMode.Clip, TextAlignment.Left);
		}

		/// <summary>
		/// Draws s on one line at the top of frame, placed across it by alignment and cut off at
		/// its edges (Clip is the only line break mode).
		/// </summary>
		public static void DrawString (this IGraphics g, string s, RectangleF frame, Font font, LineBreakMode lineBreakMode, TextAlignment alignment)
		{
			g.SetFont (font);
			var x = frame.X;
			if (alignment == TextAlignment.Center) {
				x += (frame.Width - g.GetFontMetrics ().StringWidth (s)) / 2;
			}
			g.SaveState ();
			g.SetClippingRect (frame.X, frame.Y, frame.Width, frame.Height);
			g.DrawString (s, x, frame.Y);
			g.RestoreState ();
		}
	}
}
