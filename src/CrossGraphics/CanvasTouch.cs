using System;
using System.Drawing;

namespace CrossGraphics
{
	/// <summary>
	/// One finger on a canvas, as the host reports it with each touch event.
	/// </summary>
	public class CanvasTouch
	{
		/// <summary>
		/// Stays the same for one finger from the touch's start to its end, so a touch can be
		/// followed across events.
		/// </summary>
		public IntPtr Handle { get; set; }

		/// <summary>
		/// The number of taps in quick succession that began this touch: 2 for a double tap.
		/// </summary>
		public int TapCount { get; set; }

		/// <summary>
		/// Where the finger is, in the canvas's own (circuit) coordinates.
		/// </summary>
		public PointF CanvasLocation { get; set; }

		/// <summary>
		/// Where the finger was at the previous event, in canvas coordinates.
		/// </summary>
		public PointF CanvasPreviousLocation { get; set; }

		/// <summary>
		/// Where the finger is in the coordinates of the view holding the canvas, which do not
		/// change when the canvas is scrolled or scaled.
		/// </summary>
		public PointF SuperCanvasLocation { get; set; }

		/// <summary>
		/// Where the finger was at the previous event, in the holding view's coordinates.
		/// </summary>
		public PointF SuperCanvasPreviousLocation { get; set; }
	}
}
