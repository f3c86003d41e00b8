using System.Collections.Generic;

namespace CrossGraphics
{
	/// <summary>
	/// An IGraphics that draws nothing, for running drawing code only for what it lays out. It
	/// keeps the current font, so text is measured as if it were drawn.
	/// </summary>
	public class NullGraphics : IGraphics
	{
		Font _font = Font.SystemFontOfSize (16);
		readonly Stack<Font> _savedFonts = new Stack<Font> ();

		/// <summary>
		/// Estimates text size from the font size alone: each character is 0.6 of the size wide,
		/// and a line is the size high.
		/// </summary>
		class Metrics : IFontMetrics
		{
			const float CharWidthPerSize = 0.6f;

			readonly Font _font;

			public Metrics (Font font)
			{
				_font = font;
			}

			public float StringWidth (string s)
			{
				return s.Length * _font.Size * CharWidthPerSize;
			}

			public float Height {
				get { return _font.Size; }
			}
		}

		public void SetFont (Font font)
		{
			_font = font;
		}

		public IFontMetrics GetFontMetrics ()
		{
			return new Metrics (_font);
		}

		public void SaveState ()
		{
			_savedFonts.Push (_font);
		}

		public void RestoreState ()
		{
			_font = _savedFonts.Pop ();
		}

		/// <summary>
		/// Loads nothing: the null result tells the caller there is no image to draw.
		/// </summary>
		public IImage ImageFromFile (string path)
		{
			return null;
		}

		// Nothing below draws.

		public void BeginEntity (object entity)
		{
		}

		public void SetColor (Color color)
		{
		}

		public void FillPolygon (Polygon poly)
		{
		}

		public void DrawPolygon (Polygon poly, float width)
		{
		}

		public void FillRect (float x, float y, float width, float height)
		{
		}

		public void FillRoundedRect (float x, float y, float width, float height, float radius)
		{
		}

		public void DrawRoundedRect (float x, float y, float width, float height, float radius, float w)
		{
		}

		public void FillOval (float x, float y, float width, float height)
		{
		}

		public void DrawOval (float x, float y, float width, float height, float w)
		{
		}

		public void DrawArc (float cx, float cy, float radius, float startAngle, float endAngle, float w)
		{
		}

		public void BeginLines (bool rounded)
		{
		}

		public void DrawLine (float sx, float sy, float ex, float ey, float w)
		{
		}

		public void EndLines ()
		{
		}

		public void DrawString (string s, float x, float y)
		{
		}

		public void SetClippingRect (float x, float y, float width, float height)
		{
		}

		public void DrawImage (IImage img, float x, float y, float width, float height)
		{
		}
	}
}
