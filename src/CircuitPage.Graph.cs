/*
 * Draws the cursor overlay for a scope: a time label at the top of the frame and, beside a
 * vertical position chosen by a history offset, one value box per track that has a ValueGraph.
 * Update must run before Draw, since it stores the history offset, turns it into a buffer index
 * and copies the track list that Draw reads. TimeGraph supplies the cursor's x position and time,
 * and each track's ValueGraph supplies the y position of its value. Value boxes are placed in
 * order of their y, so each box can be moved off the boxes already placed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq.Expressions;
using System.Linq;
using System.Xml.Linq;


using Circuit;
using CrossGraphics;

namespace Circuit
{
	public class ScopeCursor
	{
		List<ScopeTrack> _tracks = new List<ScopeTrack> ();
		
		CrossGraphics.Color _color = CrossGraphics.Colors.White.WithAlpha (64);
		CrossGraphics.Color _boxBackColor = CrossGraphics.Colors.Black.WithAlpha (192);
		CrossGraphics.Color _textColor = CrossGraphics.Colors.LightGray;

		static CrossGraphics.Font LabelFont = CrossGraphics.Font.BoldSystemFontOfSize (14);

		int _history;
		int _index;

		public void Update (List<ScopeTrack> tracks, int nowIndex, int history)
		{
			_history = history;
			// Buffer index of the sample `history` steps before now; it may be negative, which the
			// TrackValues indexer wraps.
			_index = nowIndex - _history;
			
			// Copies the list so later additions or removals in the caller's list do not change
			// what Draw iterates.
			_tracks = new List<ScopeTrack> (tracks);
		}
		
		public void Draw (CrossGraphics.IGraphics g, RectangleF frame, TimeGraph times, bool paused)
		{
			var font = LabelFont;
			g.SetFont (font);
			var m = g.GetFontMetrics ();
			
			var x = times.X (_history);
			var margin = 8;
			var innerMargin = 4;
			var boxHeight = 22.0f;
			
			var timeLabel = string.Format ("t = {0:0.000}", times.Time (_history));
			var labelX = x + margin + innerMargin;
			var labelW = m.StringWidth (timeLabel);
			// Pulls the label left so its right edge lands on the frame's right edge, e.g. labelX
			// 500, width 80 and right edge 550 move it to 470; the next check then keeps it off
			// the left edge.
			if (labelX + labelW > frame.Right) {
				labelX -= labelX + labelW - frame.Right;
			}
			if (labelX - innerMargin < frame.Left)
				labelX = frame.Left + innerMargin;
			g.SetColor (_boxBackColor);
			g.FillRoundedRect(new RectangleF (labelX - innerMargin, frame.Top, labelW + innerMargin, boxHeight), 3);
			g.SetColor (_textColor);
			g.DrawString (timeLabel, labelX, frame.Top + innerMargin + 1);

			var rects = new List<RectangleF> ();

			var rest = 
				from t in _tracks
				where t.ValueGraph != null
				select new {t, Value = t.Values[_index]} into a
				let y = a.t.ValueGraph.Y (a.Value)
				orderby y
				select new {Track = a.t, a.Value, Y = y};
			foreach (var tp in rest.ToArray ()) {
				var val = tp.Value;
				var valY = tp.Y;
				var valLabel = tp.Track.Expression.ToString () + " = " + Evaluator.PrintString (val, 3, true);
				var valLabelW = m.StringWidth (valLabel) + 2 * innerMargin;
				var boxRect =
					new RectangleF (x + margin, valY - boxHeight / 2, valLabelW, boxHeight);
				// Keeps value boxes below the time label box at the top of the frame.
				if (boxRect.Y < frame.Top + boxHeight) {
					boxRect.Y = frame.Top + boxHeight;
				}
				if (boxRect.Right > frame.Right - 1.5f) {
					boxRect.X = boxRect.X - (boxRect.Right - (frame.Right - 1.5f));
				}
				if (boxRect.X < frame.Left) {
					boxRect.X = frame.Left;
				}
				if (boxRect.Bottom > frame.Bottom) {
					boxRect.Y = boxRect.Y - (boxRect.Bottom - frame.Bottom);
				}
				var oy = boxRect.Y;
				var ints = RectangleEx.GetIntersections(rects, boxRect);
				// Moves the box below the first overlapping box for as long as that still leaves
				// room above the frame bottom.
				while (ints.Count > 0 && ints[0].Bottom + boxHeight < frame.Bottom) {
					boxRect.Y = ints[0].Bottom + innerMargin;
					ints = RectangleEx.GetIntersections(rects, boxRect);
				}
				
				
				// If moving down still overlaps, restarts from the clamped position and tries
				// moving above the overlapping boxes instead; a box can still overlap when neither
				// direction has room.
				if (ints.Count > 0) {
					boxRect.Y = oy;
					while (ints.Count > 0 && ints[0].Top - boxHeight > frame.Top) {
						boxRect.Y = ints[0].Top - boxHeight - innerMargin;
						ints = RectangleEx.GetIntersections(rects, boxRect);					
					}
				}
				
				g.SetColor (_boxBackColor);
				g.FillRoundedRect (boxRect, 3);
				
				g.SetColor (tp.Track.RetentionPolicy == ScopeTrackRetentionPolicy.Screen ? _textColor : tp.Track.Color);
				g.DrawRoundedRect (boxRect, 3, 3);
				g.DrawString (valLabel, boxRect.X + innerMargin, boxRect.Y + innerMargin + 1);

				rects.Add (boxRect);
			}

			// The vertical cursor line is drawn only while paused.
			if (paused) {
				g.SetColor (_color);
				g.DrawLine (x, frame.Top, x, frame.Bottom, 8);
			}
		}
	}
}
