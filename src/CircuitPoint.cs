using System;
using System.Drawing;

namespace Circuit
{
	/// <summary>
	/// A mutable integer point in circuit coordinates. Equality is by value, so two instances at
	/// the same place are equal and hash alike; do not change a point while it is a dictionary key.
	/// </summary>
	public class CircuitPoint
	{
		public int X { get; set; }
		public int Y { get; set; }

		public CircuitPoint()
		{
		}

		public CircuitPoint(int x, int y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Rounds each coordinate to the nearest integer.
		/// </summary>
		public CircuitPoint(float x, float y)
		{
			X = (int)Math.Round(x);
			Y = (int)Math.Round(y);
		}

		public CircuitPoint(CircuitPoint other)
		{
			X = other.X;
			Y = other.Y;
		}

		public double DistanceTo(CircuitPoint other)
		{
			double dx = other.X - X;
			double dy = other.Y - Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		public float DistanceTo(PointF other)
		{
			float dx = other.X - X;
			float dy = other.Y - Y;
			return (float)Math.Sqrt(dx * dx + dy * dy);
		}

		/// <summary>
		/// The main axis direction from this point toward other: +1 for +x (right), -1 for -x
		/// (left), +2 for +y (down), -2 for -y (up), and 0 when the points are equal. When both
		/// axes differ by the same amount, x wins. The opposite direction is always the negation.
		/// Post directions (CircuitElm.GetPostDirection, PostRef.Direction) use the same numbers
		/// for the way a wire leaves the post, away from its element.
		/// </summary>
		public int DirectionTo(CircuitPoint other)
		{
			int dx = other.X - X;
			int dy = other.Y - Y;
			if (dx == 0 && dy == 0)
				return 0;
			if (Math.Abs(dx) >= Math.Abs(dy))
				return dx > 0 ? 1 : -1;
			return dy > 0 ? 2 : -2;
		}

		public CircuitPoint Moved(int dx, int dy)
		{
			return new CircuitPoint(X + dx, Y + dy);
		}

		/// <summary>
		/// The point of segment a-b nearest to this point, rounded to integers. A zero-length
		/// segment gives a copy of a.
		/// </summary>
		public CircuitPoint ClosestPointOnLineSegment(CircuitPoint a, CircuitPoint b)
		{
			double abx = b.X - a.X;
			double aby = b.Y - a.Y;
			double len2 = abx * abx + aby * aby;
			if (len2 == 0)
				return new CircuitPoint(a);

			double t = ((X - a.X) * abx + (Y - a.Y) * aby) / len2;
			if (t < 0) t = 0;
			if (t > 1) t = 1;
			return new CircuitPoint((int)Math.Round(a.X + t * abx), (int)Math.Round(a.Y + t * aby));
		}

		public override bool Equals(object obj)
		{
			var p = obj as CircuitPoint;
			return p != null && p.X == X && p.Y == Y;
		}

		public override int GetHashCode()
		{
			return X * 7919 + Y;
		}
	}
}
