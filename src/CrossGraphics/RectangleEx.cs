using System.Collections.Generic;
using System.Drawing;

namespace CrossGraphics
{
	public static class RectangleEx
	{
		public static PointF GetCenter (this RectangleF r)
		{
			return new PointF (r.X + r.Width / 2, r.Y + r.Height / 2);
		}

		/// <summary>
		/// The rectangles of rects that overlap r, in the order of rects. Rectangles that only
		/// touch r along an edge do not count.
		/// </summary>
		public static List<RectangleF> GetIntersections (this IEnumerable<RectangleF> rects, RectangleF r)
		{
			var result = new List<RectangleF> ();
			foreach (var x in rects) {
				if (x.IntersectsWith (r)) {
					result.Add (x);
				}
			}
			return result;
		}
	}
}
