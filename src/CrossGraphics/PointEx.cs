/*
 * Euclidean distance between PointF values: (0,0) to (3,4) gives 5.
 */
using System;
using System.Drawing;

namespace CrossGraphics
{
	public static class PointEx
	{
		public static float DistanceTo (this PointF a, PointF b)
		{
			var dx = b.X - a.X;
			var dy = b.Y - a.Y;
			return (float)Math.Sqrt (dx * dx + dy * dy);
		}
	}
}
