using System.Collections.Generic;
using System.Drawing;

namespace CrossGraphics
{
	/// <summary>
	/// A closed outline: the last point joins back to the first when it is drawn or filled.
	/// </summary>
	public class Polygon
	{
		public List<PointF> Points { get; private set; }

		public Polygon ()
		{
			Points = new List<PointF> ();
		}

		public int Count {
			get { return Points.Count; }
		}

		public void AddPoint (PointF p)
		{
			Points.Add (p);
		}

		public void AddPoint (float x, float y)
		{
			Points.Add (new PointF (x, y));
		}

		public void Clear ()
		{
			Points.Clear ();
		}
	}
}
