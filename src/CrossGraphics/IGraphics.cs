namespace CrossGraphics
{
	/// <summary>
	/// A drawing surface. Coordinates are in canvas pixels; a width argument is the stroke width.
	/// The current colour and font stay set until changed and apply to everything drawn after.
	/// </summary>
	public interface IGraphics
	{
		/// <summary>
		/// Marks that what follows belongs to entity, so a retained-mode surface can group and
		/// replace each entity's shapes from one frame to the next.
		/// </summary>
		void BeginEntity (object entity);

		void SetFont (Font font);

		void SetColor (Color color);

		/// <summary>
		/// Measures text in the current font.
		/// </summary>
		IFontMetrics GetFontMetrics ();

		void FillPolygon (Polygon poly);

		void DrawPolygon (Polygon poly, float width);

		void FillRect (float x, float y, float width, float height);

		void FillRoundedRect (float x, float y, float width, float height, float radius);

		void DrawRoundedRect (float x, float y, float width, float height, float radius, float w);

		void FillOval (float x, float y, float width, float height);

		void DrawOval (float x, float y, float width, float height, float w);

		/// <summary>
		/// An arc of the circle around (cx, cy), from startAngle to endAngle in radians.
		/// </summary>
		void DrawArc (float cx, float cy, float radius, float startAngle, float endAngle, float w);

		/// <summary>
		/// Starts a run of connected DrawLine calls that EndLines closes; rounded asks for round
		/// joins between the segments.
		/// </summary>
		void BeginLines (bool rounded);

		void DrawLine (float sx, float sy, float ex, float ey, float w);

		void EndLines ();

		/// <summary>
		/// Draws s in the current font with its top left corner at (x, y).
		/// </summary>
		void DrawString (string s, float x, float y);

		/// <summary>
		/// Saves the current colour, font and clipping rectangle for RestoreState.
		/// </summary>
		void SaveState ();

		void SetClippingRect (float x, float y, float width, float height);

		void RestoreState ();

		IImage ImageFromFile (string path);

		void DrawImage (IImage img, float x, float y, float width, float height);
	}
}
