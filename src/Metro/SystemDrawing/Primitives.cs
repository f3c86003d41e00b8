// The phone's Silverlight has no System.Drawing; these are the plain geometry structs the core uses
// from it, linked into the phone project only (the .NET build here uses the framework's own).
using System;

namespace System.Drawing
{
	/// <summary>
	/// Mutable value structs for points, sizes and rectangles in float and int forms. Rectangles
	/// store a corner plus a size, so Right and Bottom are computed, and the int Rectangle converts
	/// implicitly to RectangleF. Nothing checks sizes, so negative widths pass through.
	/// </summary>
	public struct PointF
	{
		public float X, Y;
		public PointF (float x, float y) { X = x; Y = y; }
	}

	public struct SizeF
	{
		public float Width, Height;
		public SizeF (float width, float height) { Width = width; Height = height; }
	}

	public struct Size
	{
		public int Width, Height;
		public Size (int width, int height) { Width = width; Height = height; }
	}

	public struct Rectangle
	{
		public int X, Y, Width, Height;
		public Rectangle (int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
		public int Left { get { return X; } }
		public int Top { get { return Y; } }
		public int Right { get { return X + Width; } }
		public int Bottom { get { return Y + Height; } }
		/// <summary>
		/// Width and height are differences: FromLTRB(2, 3, 10, 7) gives X 2, Y 3, Width 8, Height
		/// 4.
		/// </summary>
		public static Rectangle FromLTRB (int l, int t, int r, int b) { return new Rectangle (l, t, r - l, b - t); }
		/// <summary>
		/// The smallest rectangle holding both: (0,0,4,4) with (2,2,4,4) gives (0,0,6,6).
		/// </summary>
		public static Rectangle Union (Rectangle a, Rectangle b)
		{
			return FromLTRB (Math.Min (a.Left, b.Left), Math.Min (a.Top, b.Top), Math.Max (a.Right, b.Right), Math.Max (a.Bottom, b.Bottom));
		}
		/// <summary>
		/// Half-open: the left and top edges are inside, Right and Bottom are not, so a zero-size
		/// rectangle contains no point.
		/// </summary>
		public bool Contains (int x, int y) { return x >= X && x < Right && y >= Y && y < Bottom; }
		/// <summary>
		/// Strict comparisons, so rectangles that only share an edge do not intersect.
		/// </summary>
		public bool IntersectsWith (Rectangle r) { return r.X < Right && X < r.Right && r.Y < Bottom && Y < r.Bottom; }
		/// <summary>
		/// Moves each side outward, so the width grows by twice w; negative values shrink it.
		/// </summary>
		public void Inflate (int w, int h) { X -= w; Y -= h; Width += 2 * w; Height += 2 * h; }
		public void Offset (int dx, int dy) { X += dx; Y += dy; }
		public static implicit operator RectangleF (Rectangle r) { return new RectangleF (r.X, r.Y, r.Width, r.Height); }
	}

	public struct RectangleF
	{
		public float X, Y, Width, Height;
		public RectangleF (float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
		public float Left { get { return X; } }
		public float Top { get { return Y; } }
		public float Right { get { return X + Width; } }
		public float Bottom { get { return Y + Height; } }
		public bool Contains (PointF p) { return p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom; }
		public bool Contains (float x, float y) { return Contains (new PointF (x, y)); }
		public bool IntersectsWith (RectangleF r) { return r.X < Right && X < r.Right && r.Y < Bottom && Y < r.Bottom; }
		public void Inflate (float w, float h) { X -= w; Y -= h; Width += 2 * w; Height += 2 * h; }
	}
}
