namespace Circuit
{
	public static class LineSegment
	{
		/// <summary>
		/// True when segments p0-p1 and a-b lie on the same line and share more than a single
		/// point. Zero-length segments never overlap.
		/// </summary>
		public static bool SegmentsOverlap(CircuitPoint p0, CircuitPoint p1, CircuitPoint a, CircuitPoint b)
		{
			long dx = p1.X - p0.X;
			long dy = p1.Y - p0.Y;
			if (dx == 0 && dy == 0)
				return false;
			if (a.X == b.X && a.Y == b.Y)
				return false;

			// Both ends of a-b must be on the line through p0 and p1
			if (Cross(dx, dy, a.X - p0.X, a.Y - p0.Y) != 0)
				return false;
			if (Cross(dx, dy, b.X - p0.X, b.Y - p0.Y) != 0)
				return false;

			// Positions along the line, scaled by its squared length: p0 is 0, p1 is len2
			long len2 = dx * dx + dy * dy;
			long ta = (a.X - p0.X) * dx + (a.Y - p0.Y) * dy;
			long tb = (b.X - p0.X) * dx + (b.Y - p0.Y) * dy;
			long lo = ta < tb ? ta : tb;
			long hi = ta < tb ? tb : ta;
			long start = lo > 0 ? lo : 0;
			long end = hi < len2 ? hi : len2;
			return end > start;
		}

		/// <summary>
		/// True when line a0-a1 runs parallel to line b0-b1 (same or opposite direction).
		/// </summary>
		public static bool LinesAreParallel(CircuitPoint a0, CircuitPoint a1, CircuitPoint b0, CircuitPoint b1)
		{
			return Cross(a1.X - a0.X, a1.Y - a0.Y, b1.X - b0.X, b1.Y - b0.Y) == 0;
		}

		private static long Cross(long ax, long ay, long bx, long by)
		{
			return ax * by - ay * bx;
		}
	}
}
