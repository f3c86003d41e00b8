/*
 * Renders the circuit onto an off-screen canvas, then copies it into a bitmap of the requested
 * size. The drawing is scaled to fit the circuit's bounding box and centred in the bitmap.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using CrossGraphics.SilverlightGraphics;

namespace Circuit.Metro
{
	public class ImageExporter
	{
		public static WriteableBitmap CreateBitmap(CirSim cir, int bmpWidth, int bmpHeight)
		{
			var canvas = new System.Windows.Controls.Canvas();
			var g = new SilverlightGraphics(canvas);

			var entity = new object();
			g.BeginEntity(entity);

			// fill background and grid

			Rectangle r = new Rectangle(0, 0, cir.CanvasSizeInPixels.Width, cir.CanvasSizeInPixels.Height);
			// The background extends eight grid cells past the canvas on every side.
			r.Inflate(cir.GridSize * 8, cir.GridSize * 8);

			g.SetColor(cir.Theme.BackgroundColor);
			g.FillRect(r.X, r.Y, r.Width, r.Height);

			bool showHighlight = cir.ShowHighlight;
			// Highlighting is switched off only for this draw and then restored.
			cir.ShowHighlight = false;
			cir.Draw(g);
			cir.ShowHighlight = showHighlight;

			var rect = cir.CircuitBoundingBox;
			// An empty bounding box falls back to the inflated background area.
			if (rect.Width == 0 || rect.Height == 0)
				rect = r;
			var transform = new CompositeTransform();
			var scaleX = ((double)bmpWidth) / rect.Width;
			var scaleY = ((double)bmpHeight) / rect.Height;
			// One scale for both axes keeps the proportions. For example, a 400 by 100 box in a
			// 200 by 100 bitmap scales by 0.5 and is shifted by an extra 25 pixels vertically to
			// centre it.
			var scale = Math.Min(scaleX, scaleY);
			transform.ScaleX = scale;
			transform.ScaleY = scale;
			var scaledWidth = transform.ScaleX * rect.Width;
			var scaledHeight = transform.ScaleY * rect.Height;
			transform.TranslateX = -rect.X * transform.ScaleX + (bmpWidth - scaledWidth) / 2;
			transform.TranslateY = -rect.Y * transform.ScaleY + (bmpHeight - scaledHeight) / 2;
			WriteableBitmap bitmap = new WriteableBitmap(bmpWidth, bmpHeight);
			bitmap.Render(canvas, transform);
			bitmap.Invalidate();

			return bitmap;
		}
	}
}
