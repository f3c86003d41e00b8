using System;
using System.Collections.Generic;
using System.Drawing;
using Circuit;
using CrossGraphics;
using Color = CrossGraphics.Color;

namespace Circuit.Tests
{
	/// <summary>
	/// Does the circuit page's part for the editor: it holds the circuit, remembers the part whose
	/// editor was asked for and adds up the pans.
	/// </summary>
	class TestView : IMovableCircuitView
	{
		public CirSim Circuit { get; private set; }
		public CircuitElm EditorShownFor;
		public PointF Panned;

		public TestView (CirSim sim)
		{
			Circuit = sim;
		}

		public void ShowElementEditor (CircuitElm elm) { EditorShownFor = elm; }
		public void ShowSelectionEditMenu (CanvasTouch touch, bool touchingElement = true) { }
		public void HideSelectionEditMenu () { }
		public void RedrawInter () { }
		public void RedrawCircuit () { }

		public void Translate (PointF d)
		{
			Panned = new PointF (Panned.X + d.X, Panned.Y + d.Y);
		}

		/// <summary>
		/// One finger down at the first (x, y), moved through the next ones and lifted at the last,
		/// on an unscrolled canvas (so holding-view and canvas coordinates are the same).
		/// </summary>
		public static void Stroke (GraphicsCanvasDelegate canvas, int tapCount, params float[] xy)
		{
			Stroke (t => canvas.TouchesBegan (t), t => canvas.TouchesMoved (t), t => canvas.TouchesEnded (t), tapCount, xy);
		}

		/// <summary>
		/// The same stroke handed straight to an interaction mode, as CircuitEditor hands it on.
		/// </summary>
		public static void Stroke (CirSim sim, InteractionMode mode, params float[] xy)
		{
			Stroke (t => mode.TouchesBegan (sim, t), t => mode.TouchesMoved (sim, t), t => mode.TouchesEnded (sim, t), 1, xy);
		}

		static void Stroke (Action<CanvasTouch[]> began, Action<CanvasTouch[]> moved, Action<CanvasTouch[]> ended, int tapCount, float[] xy)
		{
			CanvasTouch t = null;
			for (int i = 0; i < xy.Length; i += 2) {
				var p = new PointF (xy [i], xy [i + 1]);
				var prev = t == null ? p : t.CanvasLocation;
				t = new CanvasTouch { Handle = (IntPtr)1, TapCount = tapCount, CanvasLocation = p,
					CanvasPreviousLocation = prev, SuperCanvasLocation = p, SuperCanvasPreviousLocation = prev };
				if (i == 0)
					began (new[] { t });
				else
					moved (new[] { t });
			}
			ended (new[] { t });
		}
	}

	/// <summary>
	/// The page's canvas: keeps the colours set and the strings drawn, in order, and measures text
	/// as NullGraphics does.
	/// </summary>
	class RecordingGraphics : IGraphics
	{
		readonly NullGraphics _null = new NullGraphics ();
		public readonly List<Color> Colors = new List<Color> ();
		public readonly List<(string Text, float X, float Y)> Strings = new List<(string, float, float)> ();

		public void SetColor (Color c) { Colors.Add (c); }
		public void DrawString (string s, float x, float y) { Strings.Add ((s, x, y)); }
		public void SetFont (Font f) { _null.SetFont (f); }
		public IFontMetrics GetFontMetrics () { return _null.GetFontMetrics (); }
		public void SaveState () { _null.SaveState (); }
		public void RestoreState () { _null.RestoreState (); }
		public IImage ImageFromFile (string path) { return null; }
		public void BeginEntity (object entity) { }
		public void FillPolygon (Polygon poly) { }
		public void DrawPolygon (Polygon poly, float width) { }
		public void FillRect (float x, float y, float width, float height) { }
		public void FillRoundedRect (float x, float y, float width, float height, float radius) { }
		public void DrawRoundedRect (float x, float y, float width, float height, float radius, float w) { }
		public void FillOval (float x, float y, float width, float height) { }
		public void DrawOval (float x, float y, float width, float height, float w) { }
		public void DrawArc (float cx, float cy, float radius, float startAngle, float endAngle, float w) { }
		public void BeginLines (bool rounded) { }
		public void DrawLine (float sx, float sy, float ex, float ey, float w) { }
		public void EndLines () { }
		public void SetClippingRect (float x, float y, float width, float height) { }
		public void DrawImage (IImage img, float x, float y, float width, float height) { }
	}
}
