using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CrossGraphics.SilverlightGraphics
{
	/// <summary>
	/// Draws by adding Silverlight shapes to a Canvas. Each entity's shapes go into a child canvas
	/// of their own, emptied when the entity is begun again, so its new drawing replaces the old.
	/// Between BeginFrame and EndFrame, entities that are not drawn are removed.
	/// </summary>
	public class SilverlightGraphics : IGraphics
	{
		readonly Canvas _canvas;
		readonly Dictionary<object, Canvas> _layers = new Dictionary<object, Canvas> ();
		readonly Dictionary<object, bool> _drawnEntities = new Dictionary<object, bool> ();
		readonly object _frameEntity = new object ();
		int _nextLayerIndex;
		Canvas _target;

		Brush _brush;
		Font _font;
		Rect? _clip;
		readonly Stack<State> _states = new Stack<State> ();

		bool _inLines;
		bool _roundedLines;
		Polyline _lines;

		class State
		{
			public Brush Brush;
			public Font Font;
			public Rect? Clip;
		}

		/// <summary>
		/// Measures text by laying it out in a TextBlock.
		/// </summary>
		class Metrics : IFontMetrics
		{
			readonly Font _font;

			public Metrics (Font font)
			{
				_font = font;
			}

			public float StringWidth (string s)
			{
				return (float)MakeText (s, _font, null).ActualWidth;
			}

			public float Height {
				get { return (float)MakeText ("Ag", _font, null).ActualHeight; }
			}
		}

		class SilverlightImage : IImage
		{
			public readonly ImageSource Source;

			public SilverlightImage (ImageSource source)
			{
				Source = source;
			}
		}

		public SilverlightGraphics (Canvas canvas)
		{
			_canvas = canvas;
			_target = canvas;
			ResetState ();
		}

		void ResetState ()
		{
			_brush = CrossGraphics.Colors.Black.GetBrush ();
			_font = Font.SystemFontOfSize (16);
			_clip = null;
			_states.Clear ();
			EndLines ();
		}

		public void BeginFrame ()
		{
			_drawnEntities.Clear ();
			_nextLayerIndex = 0;
			ResetState ();
			BeginEntity (_frameEntity);
		}

		public void EndFrame ()
		{
			EndLines ();
			var gone = new List<object> ();
			foreach (var e in _layers.Keys) {
				if (!_drawnEntities.ContainsKey (e)) {
					gone.Add (e);
				}
			}
			foreach (var e in gone) {
				_canvas.Children.Remove (_layers[e]);
				_layers.Remove (e);
			}
		}

		public void BeginEntity (object entity)
		{
			// A run of lines does not reach across entities.
			_lines = null;
			Canvas layer;
			if (!_layers.TryGetValue (entity, out layer)) {
				layer = new Canvas ();
				_layers[entity] = layer;
			}
			// An entity begun twice in one frame keeps what it drew the first time.
			if (!_drawnEntities.ContainsKey (entity)) {
				_drawnEntities[entity] = true;
				layer.Children.Clear ();
				// Layers stay in the order their entities are drawn, so later ones cover earlier.
				var i = _canvas.Children.IndexOf (layer);
				if (i != _nextLayerIndex) {
					if (i >= 0) {
						_canvas.Children.RemoveAt (i);
					}
					_canvas.Children.Insert (_nextLayerIndex, layer);
				}
				_nextLayerIndex++;
			}
			_target = layer;
		}

		public void SetFont (Font font)
		{
			_font = font;
		}

		public void SetColor (Color color)
		{
			_brush = color.GetBrush ();
		}

		public IFontMetrics GetFontMetrics ()
		{
			return new Metrics (_font);
		}

		static TextBlock MakeText (string s, Font font, Brush brush)
		{
			var t = new TextBlock {
				Text = s,
				FontSize = font.Size,
				FontFamily = new FontFamily (font.FontFamily),
				FontWeight = font.IsBold ? FontWeights.Bold : FontWeights.Normal,
			};
			if (brush != null) {
				t.Foreground = brush;
			}
			return t;
		}

		/// <summary>
		/// Places e at (left, top) on the current layer, cut to the clipping rectangle if one is
		/// set.
		/// </summary>
		void Add (UIElement e, double left, double top)
		{
			Canvas.SetLeft (e, left);
			Canvas.SetTop (e, top);
			if (_clip.HasValue) {
				var c = _clip.Value;
				e.Clip = new RectangleGeometry { Rect = new Rect (c.X - left, c.Y - top, c.Width, c.Height) };
			}
			_target.Children.Add (e);
		}

		static PointCollection ToPoints (Polygon poly)
		{
			var pts = new PointCollection ();
			foreach (var p in poly.Points) {
				pts.Add (new Point (p.X, p.Y));
			}
			return pts;
		}

		public void FillPolygon (Polygon poly)
		{
			Add (new System.Windows.Shapes.Polygon { Points = ToPoints (poly), Fill = _brush }, 0, 0);
		}

		public void DrawPolygon (Polygon poly, float width)
		{
			Add (new System.Windows.Shapes.Polygon {
				Points = ToPoints (poly),
				Stroke = _brush,
				StrokeThickness = width,
			}, 0, 0);
		}

		/// <summary>
		/// Sizes the shape to the box, which may be given from any corner, and places it.
		/// </summary>
		void AddBox (Shape shape, float x, float y, float width, float height)
		{
			shape.Width = Math.Abs (width);
			shape.Height = Math.Abs (height);
			Add (shape, Math.Min (x, x + width), Math.Min (y, y + height));
		}

		public void FillRect (float x, float y, float width, float height)
		{
			AddBox (new Rectangle { Fill = _brush }, x, y, width, height);
		}

		public void FillRoundedRect (float x, float y, float width, float height, float radius)
		{
			AddBox (new Rectangle { RadiusX = radius, RadiusY = radius, Fill = _brush }, x, y, width, height);
		}

		public void DrawRoundedRect (float x, float y, float width, float height, float radius, float w)
		{
			AddBox (new Rectangle { RadiusX = radius, RadiusY = radius, Stroke = _brush, StrokeThickness = w }, x, y, width, height);
		}

		public void FillOval (float x, float y, float width, float height)
		{
			AddBox (new Ellipse { Fill = _brush }, x, y, width, height);
		}

		public void DrawOval (float x, float y, float width, float height, float w)
		{
			AddBox (new Ellipse { Stroke = _brush, StrokeThickness = w }, x, y, width, height);
		}

		/// <summary>
		/// Angle a is the point (cx + r cos a, cy + r sin a); with y pointing down, growing angles
		/// turn clockwise on the screen.
		/// </summary>
		public void DrawArc (float cx, float cy, float radius, float startAngle, float endAngle, float w)
		{
			var start = new Point (cx + radius * Math.Cos (startAngle), cy + radius * Math.Sin (startAngle));
			var end = new Point (cx + radius * Math.Cos (endAngle), cy + radius * Math.Sin (endAngle));
			var arc = new ArcSegment {
				Point = end,
				Size = new Size (radius, radius),
				IsLargeArc = Math.Abs (endAngle - startAngle) > Math.PI,
				SweepDirection = endAngle > startAngle ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
			};
			var figure = new PathFigure { StartPoint = start, Segments = new PathSegmentCollection () };
			figure.Segments.Add (arc);
			var geometry = new PathGeometry { Figures = new PathFigureCollection () };
			geometry.Figures.Add (figure);
			Add (new Path { Data = geometry, Stroke = _brush, StrokeThickness = w }, 0, 0);
		}

		public void BeginLines (bool rounded)
		{
			_inLines = true;
			_roundedLines = rounded;
			_lines = null;
		}

		/// <summary>
		/// Between BeginLines and EndLines, a segment that starts where the last one ended, in the
		/// same colour and width, extends one polyline, so the joins are drawn as joins.
		/// </summary>
		public void DrawLine (float sx, float sy, float ex, float ey, float w)
		{
			if (!_inLines) {
				Add (new Line { X1 = sx, Y1 = sy, X2 = ex, Y2 = ey, Stroke = _brush, StrokeThickness = w }, 0, 0);
				return;
			}
			if (_lines != null && _lines.Stroke == _brush && _lines.StrokeThickness == w) {
				var last = _lines.Points[_lines.Points.Count - 1];
				if (last.X == sx && last.Y == sy) {
					_lines.Points.Add (new Point (ex, ey));
					return;
				}
			}
			var cap = _roundedLines ? PenLineCap.Round : PenLineCap.Flat;
			_lines = new Polyline {
				Points = new PointCollection (),
				Stroke = _brush,
				StrokeThickness = w,
				StrokeLineJoin = _roundedLines ? PenLineJoin.Round : PenLineJoin.Miter,
				StrokeStartLineCap = cap,
				StrokeEndLineCap = cap,
			};
			_lines.Points.Add (new Point (sx, sy));
			_lines.Points.Add (new Point (ex, ey));
			Add (_lines, 0, 0);
		}

		public void EndLines ()
		{
			_inLines = false;
			_lines = null;
		}

		public void DrawString (string s, float x, float y)
		{
			Add (MakeText (s, _font, _brush), x, y);
		}

		public void SaveState ()
		{
			_states.Push (new State { Brush = _brush, Font = _font, Clip = _clip });
		}

		public void SetClippingRect (float x, float y, float width, float height)
		{
			_clip = new Rect (x, y, width, height);
		}

		public void RestoreState ()
		{
			var s = _states.Pop ();
			_brush = s.Brush;
			_font = s.Font;
			_clip = s.Clip;
		}

		/// <summary>
		/// Paths are relative to the app's Images folder, e.g. "Paper.png" is /Images/Paper.png.
		/// </summary>
		public IImage ImageFromFile (string path)
		{
			return new SilverlightImage (new BitmapImage (new Uri ("/Images/" + path, UriKind.Relative)));
		}

		public void DrawImage (IImage img, float x, float y, float width, float height)
		{
			var image = new Image {
				Source = ((SilverlightImage)img).Source,
				Width = width,
				Height = height,
				Stretch = Stretch.Fill,
			};
			Add (image, x, y);
		}
	}
}
