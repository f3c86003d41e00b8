using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CrossGraphics.SilverlightGraphics
{
	/// <summary>
	/// A Canvas that draws its Delegate through a SilverlightGraphics on a timer, at most MaxFps
	/// times a second, and hands it the finger (the mouse events) as a CanvasTouch.
	/// </summary>
	public class SilverlightGraphicsCanvas : Canvas
	{
		/// <summary>
		/// The points per inch the delegates lay out for: at this PointsPerInch one point is one
		/// pixel, at 240 one point is 1.5 pixels.
		/// </summary>
		const double BasePointsPerInch = 160;

		/// <summary>
		/// A second tap within this time and distance of the last one counts as a double tap.
		/// </summary>
		static readonly TimeSpan DoubleTapTime = TimeSpan.FromSeconds (0.5);
		const double DoubleTapDistance = 20;

		/// <summary>
		/// There is only one finger (the primary touch), so every touch has this handle.
		/// </summary>
		static readonly IntPtr TouchHandle = new IntPtr (1);

		readonly Canvas _drawing = new Canvas ();
		readonly ScaleTransform _scale = new ScaleTransform ();
		SilverlightGraphics _graphics;
		DispatcherTimer _timer;
		bool _started;

		CanvasTouch _touch;
		int _tapCount;
		DateTime _lastTapTime = DateTime.MinValue;
		System.Drawing.PointF _lastTapLocation;

		public GraphicsCanvasDelegate Delegate { get; set; }

		/// <summary>
		/// While paused the timer keeps running but nothing is drawn.
		/// </summary>
		public bool Paused { get; set; }

		/// <summary>
		/// When false, new touches are not handed to the delegate; one already begun still ends.
		/// </summary>
		public bool TouchEnabled { get; set; }

		public double PointsPerInch { get; set; }

		/// <summary>
		/// Read by Start.
		/// </summary>
		public int MaxFps { get; set; }

		public event EventHandler DrewFrame;

		public SilverlightGraphicsCanvas ()
		{
			TouchEnabled = true;
			PointsPerInch = BasePointsPerInch;
			MaxFps = 30;
			// Without a background the empty parts of the canvas would not get the finger.
			Background = new SolidColorBrush (System.Windows.Media.Colors.Transparent);
			_drawing.RenderTransform = _scale;
			Children.Add (_drawing);
			ResetGraphics ();

			MouseLeftButtonDown += HandleMouseLeftButtonDown;
			MouseMove += HandleMouseMove;
			MouseLeftButtonUp += HandleMouseLeftButtonUp;
			LostMouseCapture += HandleLostMouseCapture;
			Loaded += HandleLoaded;
			Unloaded += HandleUnloaded;
		}

		/// <summary>
		/// Removes everything drawn so far; the next frame draws from scratch.
		/// </summary>
		public void ResetGraphics ()
		{
			_drawing.Children.Clear ();
			_graphics = new SilverlightGraphics (_drawing);
		}

		public void Start ()
		{
			if (_timer == null) {
				_timer = new DispatcherTimer ();
				_timer.Tick += HandleTick;
			}
			_timer.Interval = TimeSpan.FromSeconds (1.0 / MaxFps);
			_timer.Start ();
			_started = true;
		}

		public void Stop ()
		{
			_started = false;
			if (_timer != null) {
				_timer.Stop ();
			}
		}

		void HandleLoaded (object sender, RoutedEventArgs e)
		{
			if (_started) {
				_timer.Start ();
			}
		}

		/// <summary>
		/// A running timer would keep drawing, and keep the canvas and its page alive, after the
		/// page is left.
		/// </summary>
		void HandleUnloaded (object sender, RoutedEventArgs e)
		{
			if (_timer != null) {
				_timer.Stop ();
			}
		}

		double Scale {
			get { return PointsPerInch / BasePointsPerInch; }
		}

		void HandleTick (object sender, EventArgs e)
		{
			var d = Delegate;
			if (Paused || d == null) {
				return;
			}
			var scale = Scale;
			_scale.ScaleX = scale;
			_scale.ScaleY = scale;
			d.Frame = new System.Drawing.RectangleF (0, 0, (float)(ActualWidth / scale), (float)(ActualHeight / scale));

			_graphics.BeginFrame ();
			d.Draw (_graphics);
			_graphics.EndFrame ();

			var h = DrewFrame;
			if (h != null) {
				h (this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Canvas locations are in the delegate's points; super-canvas ones are in the holding
		/// element's pixels, which the canvas's own transform does not change.
		/// </summary>
		void SetLocation (CanvasTouch t, MouseEventArgs e)
		{
			var p = e.GetPosition (_drawing);
			var sp = e.GetPosition (Parent as UIElement);
			t.CanvasLocation = new System.Drawing.PointF ((float)p.X, (float)p.Y);
			t.SuperCanvasLocation = new System.Drawing.PointF ((float)sp.X, (float)sp.Y);
		}

		void HandleMouseLeftButtonDown (object sender, MouseButtonEventArgs e)
		{
			var d = Delegate;
			if (!TouchEnabled || d == null) {
				return;
			}
			var t = new CanvasTouch { Handle = TouchHandle };
			SetLocation (t, e);
			t.CanvasPreviousLocation = t.CanvasLocation;
			t.SuperCanvasPreviousLocation = t.SuperCanvasLocation;

			var dx = t.SuperCanvasLocation.X - _lastTapLocation.X;
			var dy = t.SuperCanvasLocation.Y - _lastTapLocation.Y;
			var near = Math.Sqrt (dx * dx + dy * dy) <= DoubleTapDistance;
			_tapCount = (DateTime.UtcNow - _lastTapTime <= DoubleTapTime && near) ? _tapCount + 1 : 1;
			t.TapCount = _tapCount;

			_touch = t;
			// Captured, so the lift arrives here even when the finger slides off the canvas.
			CaptureMouse ();
			d.TouchesBegan (new[] { t });
		}

		void HandleMouseMove (object sender, MouseEventArgs e)
		{
			var t = _touch;
			var d = Delegate;
			if (t == null || d == null) {
				return;
			}
			t.CanvasPreviousLocation = t.CanvasLocation;
			t.SuperCanvasPreviousLocation = t.SuperCanvasLocation;
			SetLocation (t, e);
			d.TouchesMoved (new[] { t });
		}

		void HandleMouseLeftButtonUp (object sender, MouseButtonEventArgs e)
		{
			EndTouch (e);
		}

		void HandleLostMouseCapture (object sender, MouseEventArgs e)
		{
			EndTouch (e);
		}

		void EndTouch (MouseEventArgs e)
		{
			var t = _touch;
			if (t == null) {
				return;
			}
			// Cleared first: releasing the capture raises LostMouseCapture, which comes back here.
			_touch = null;
			ReleaseMouseCapture ();

			t.CanvasPreviousLocation = t.CanvasLocation;
			t.SuperCanvasPreviousLocation = t.SuperCanvasLocation;
			SetLocation (t, e);
			_lastTapTime = DateTime.UtcNow;
			_lastTapLocation = t.SuperCanvasLocation;

			var d = Delegate;
			if (d != null) {
				d.TouchesEnded (new[] { t });
			}
		}
	}
}
