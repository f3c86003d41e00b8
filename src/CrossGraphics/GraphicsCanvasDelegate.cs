/*
 * A base for canvas content: it holds a frame, 320 by 480 by default, and a background flag, and
 * it offers touch and draw hooks that do nothing until overridden.
 */
using System.Drawing;

namespace CrossGraphics
{
	public class GraphicsCanvasDelegate
	{
		public RectangleF Frame = new RectangleF (0, 0, 320, 480);

		public bool DrawBackground = true;

		public virtual void TouchesBegan (CanvasTouch[] touches)
		{
		}

		public virtual bool TouchesMoved (CanvasTouch[] touches)
		{
			return false;
		}

		public virtual void TouchesEnded (CanvasTouch[] touches)
		{
		}

		public virtual void Draw (IGraphics g)
		{
		}
	}
}
