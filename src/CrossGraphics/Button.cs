using System;
using System.Drawing;

namespace CrossGraphics
{
	/// <summary>
	/// A push button drawn in its Frame. Click fires when a touch that began inside the frame
	/// also ends inside it. A checked button is drawn filled, an unchecked one as an outline.
	/// </summary>
	public class Button : GraphicsCanvasDelegate
	{
		public string Title = "";
		public Font Font = Font.SystemFontOfSize (14);

		/// <summary>
		/// Space between the frame's top and bottom edges and the drawn button.
		/// </summary>
		public float PaddingTop;
		public float PaddingBottom;

		public bool Checked;

		public event EventHandler Click;

		bool _pressed;

		public override void TouchesBegan (CanvasTouch[] touches)
		{
			_pressed = Frame.Contains (touches[0].CanvasLocation);
		}

		public override void TouchesEnded (CanvasTouch[] touches)
		{
			var clicked = _pressed && Frame.Contains (touches[0].CanvasLocation);
			_pressed = false;
			if (clicked) {
				var click = Click;
				if (click != null) {
					click (this, EventArgs.Empty);
				}
			}
		}

		public override void Draw (IGraphics g)
		{
			var f = Frame;
			var r = new RectangleF (f.X, f.Y + PaddingTop, f.Width, f.Height - PaddingTop - PaddingBottom);

			if (Checked) {
				g.SetColor (Colors.Red);
				g.FillRoundedRect (r, 3);
				g.SetColor (Colors.White);
			} else {
				g.SetColor (Colors.Gray);
				g.DrawRoundedRect (r, 3, 1);
			}

			g.SetFont (Font);
			var m = g.GetFontMetrics ();
			var x = r.X + (r.Width - m.StringWidth (Title)) / 2;
			var y = r.Y + (r.Height - m.Height) / 2;
			g.DrawString (Title, x, y);
		}
	}
}
