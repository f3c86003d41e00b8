/*
 * Hosts a circuit simulation on a Windows Phone page. On first arrival it loads a circuit from a
 * repository chosen by query string, then starts the simulator, the render layer and an update
 * loop, and pumps the XNA dispatcher on a timer for audio. Pinch and pan gestures change a shared
 * scale-then-translate transform on CircuitLayer, and the first drawn frame fits the view to the
 * circuit. Leaving the page pauses rendering and stops running audio players, which restart on
 * return, while going back tears the circuit down. A press-and-hold on the layer opens an edit
 * menu whose actions wrap circuit changes in BeginEdit/EndEdit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Circuit.Metro.ViewModels;
using Circuit.Metro.Views;
using CrossGraphics;
using Microsoft.Devices.Sensors;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Audio;

namespace Circuit.Metro
{
	public partial class CircuitView : PhoneApplicationPage, IMovableCircuitView
	{
		/// <summary>
		/// Upper bound for pinch zoom; the lower bound comes from MinScale.
		/// </summary>
		const double MaxScale = 3.0;

		/// <summary>
		/// Other pages store a repository here, and OnNavigatedTo fetches it using the "key" query
		/// parameter.
		/// </summary>
		public static readonly TempStore<ICircuitRepository> NavStore = new TempStore<ICircuitRepository>();

		CirSim _circuit;
		CircuitUpdater _updater;
		CircuitEditor _editor;
		ScaleTransform _scaleTx;
		TranslateTransform _translateTx;
		ICircuitRepository _repo;
		bool _adding;
		Accelerometer _accel;
		/// <summary>
		/// Set once an accelerometer start has been queued on the dispatcher, so GetCurrentAccel
		/// does not queue a second one before _accel is assigned.
		/// </summary>
		bool _accelStarting;
		/// <summary>
		/// _players collects each audio player the circuit creates; _playersToResume holds those
		/// still running when the page is left, stopped then and restarted in OnNavigatedTo.
		/// </summary>
		List<SilverlightAudioPlayer> _players = new List<SilverlightAudioPlayer> ();
		List<SilverlightAudioPlayer> _playersToResume = new List<SilverlightAudioPlayer> ();
		/// <summary>
		/// Latest X, Y, Z readings, written by the sensor event and copied out by GetCurrentAccel.
		/// </summary>
		double[] _accelVal = new double[3];
		DispatcherTimer _xnaTimer;
		/// <summary>
		/// True until the first frame after InitializeCircuit is drawn, when CircuitLayer_DrewFrame
		/// fits the view to the circuit.
		/// </summary>
		bool _firstFrame;
		/// <summary>
		/// Transform captured when a pinch begins; each delta is computed from these, so zoom steps
		/// do not compound.
		/// </summary>
		double _pinchStartScale = 1;
		double _pinchStartTx;
		double _pinchStartTy;
		Point _pinchStartPoint;

		public CirSim Circuit {
			get { return _circuit; }
		}

		ApplicationBarIconButton _editButton;
		ApplicationBarIconButton _wireButton;
		ApplicationBarIconButton _meterButton;
		ApplicationBarIconButton _scopeButton;
		ApplicationBarIconButton _addButton;
		ApplicationBarIconButton _doneButton;

		bool _showingEditMenu;
		/// <summary>
		/// Z-index of MenuContainer saved by ShowEditMenu before raising it, and restored by
		/// HideEditMenu.
		/// </summary>
		object _menuZIndex;
		/// <summary>
		/// Set on press and cleared by release, leaving the layer, moving more than 10 pixels or
		/// navigating away; the hold timer opens the menu only while it is still true.
		/// </summary>
		bool _shouldShowEditMenu;
		DispatcherTimer _editMenuTimer;
		DateTime _showEditMenuStartTime = DateTime.UtcNow;
		Point _editMenuStartPos;

		public CircuitView()
		{
			InitializeComponent();

			// The first four buttons declared in XAML are kept so SetMainAppbar can restore them
			// after wiring mode swaps in the done button.
			_editButton = (ApplicationBarIconButton)ApplicationBar.Buttons [0];
			_wireButton = (ApplicationBarIconButton)ApplicationBar.Buttons [1];
			_meterButton = (ApplicationBarIconButton)ApplicationBar.Buttons [2];
			_scopeButton = (ApplicationBarIconButton)ApplicationBar.Buttons [3];

			_addButton = new ApplicationBarIconButton (new Uri ("/Images/appbar.add.rest.png", UriKind.Relative));
			_addButton.Text = "add";
			_addButton.Click += Appbar_Add;

			_doneButton = new ApplicationBarIconButton (new Uri ("/Images/appbar.check.rest.png", UriKind.Relative));
			_doneButton.Text = "done";
			_doneButton.Click += Appbar_Done;

			// Starts at zoom 1.5 with its origin at the top-left; the first drawn frame replaces
			// these values.
			_scaleTx = new ScaleTransform {
				ScaleX = 1.5,
				ScaleY = 1.5,
				CenterX = 0,
				CenterY = 0,
			};
			_translateTx = new TranslateTransform {
				X = 0,
				Y = 0,
			};
			// Scale is applied before translation, so a layer point p appears on screen at p *
			// scale + translate, and the translate values are in screen pixels.
			var xform = new TransformGroup ();
			xform.Children.Add (_scaleTx);
			xform.Children.Add (_translateTx);

			// The editor receives the layer's touches and starts in move mode, which
			// HandlePinchDelta requires before it will zoom.
			_editor = new CircuitEditor (this);
			_editor.SetMoveMode ();

			_editor.WiringModeEnded += HandleWiringModeEnded;
			CircuitLayer.RenderTransform = xform;
			CircuitLayer.Delegate = _editor;
			GestureListener gl = GestureService.GetGestureListener (CircuitLayer);
			gl.PinchStarted += HandlePinchStarted;
			gl.PinchDelta += HandlePinchDelta;
		}

		void HandleWiringModeEnded (object sender, EventArgs e)
		{
			SetMainAppbar ();
		}

		protected override void OnNavigatedTo (System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo (e);

			// Returning from the library after Appbar_Add; LastPickedElement was cleared there, so
			// it stays null if nothing was picked.
			if (_adding) {
				var elm = App.ViewModel.LastPickedElement;
				if (elm != null) {
					_editor.AddElement (elm.Element);
				}
				_adding = false;
			}
			else if (_repo == null) {
				if (NavigationContext.QueryString.ContainsKey ("key")) {
					_repo = NavStore.Fetch (NavigationContext.QueryString ["key"]);
				}
				else if (NavigationContext.QueryString.ContainsKey ("path")) {
					_repo = new IsolatedStorageRepository (NavigationContext.QueryString ["path"]);
				}
				InitializeCircuit ();

				// Removes the menu item at index 2 for trial users or repositories that cannot
				// share; this runs once because it sits inside the first-arrival branch.
				if (App.Inst.IsTrial || !_repo.CanShare) {
					ApplicationBar.MenuItems.RemoveAt (2);
				}
			}

			// Resumes rendering and restarts the audio players stopped in OnNavigatingFrom.
			CircuitLayer.Paused = false;
			foreach (var p in _playersToResume) {
				p.Start ();
			}
		}

		protected override void OnNavigatingFrom (System.Windows.Navigation.NavigatingCancelEventArgs e)
		{
			base.OnNavigatingFrom (e);

			// Cancels any pending press-and-hold so the menu does not open after the page is left.
			_shouldShowEditMenu = false;

			try {
				_circuit.BeginEdit ("Autosave");
				_circuit.EndEdit ();

				CircuitLayer.Paused = true;

				// Drops players that have already stopped, then stops the rest and queues them for
				// restart on return.
				_players = _players.Where (x => !x.IsStopped).ToList ();
				_playersToResume = _players;
				foreach (var p in _playersToResume) {
					p.Stop ();
				}

			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

		protected override void OnNavigatedFrom (System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedFrom (e);

			// For isolated-storage circuits the thumbnail is invalidated; if a pinned tile's URI
			// contains the escaped AppId, a new thumbnail is saved and the tile refreshed.
			if (_repo is IsolatedStorageRepository) {
				var isorepo = (IsolatedStorageRepository)_repo;
				isorepo.InvalidateThumbnail ();
				var tile = ShellTile.ActiveTiles.FirstOrDefault (x => x.NavigationUri.ToString ().Contains (Uri.EscapeDataString (isorepo.AppId)));
				if (tile != null) {
					ViewModels.CircuitViewModel.SaveThumbnail (_circuit, 173, MainPage.GetThumbnailShellPath (isorepo));
					tile.Update (MainPage.GetTileData (isorepo));
				}
			}
			// Don't bother killing yourself when going to settings page
			if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back) {
				KillCircuit ();
			}
		}

		/// <summary>
		/// Order matters: the old circuit is torn down, the circuit is read from the repository's
		/// current revision, handlers are attached, audio hooks are set, the render layer is reset
		/// and started, and the updater runs last.
		/// </summary>
		private void InitializeCircuit ()
		{
			KillCircuit ();
			TickXna (this, EventArgs.Empty);

			_circuit = new CirSim (_repo);
			_circuit.ReadDump (_repo.CurrentRevisionDump, false);
			_circuit.ShowBackgroundImage = false;

			_circuit.PropertyChanged += _circuit_PropertyChanged;
			_circuit.Error += _circuit_Error;
			_circuit.ThemeChanged += _circuit_ThemeChanged;
			// Called once directly so the current theme's background is applied immediately.
			_circuit_ThemeChanged ();

			// Pumps the XNA dispatcher every 50 ms while the circuit is alive, for the XNA-based
			// audio recorder and player.
			_xnaTimer = new DispatcherTimer {
				Interval = TimeSpan.FromMilliseconds (50),
			};
			_xnaTimer.Tick += TickXna;
			_xnaTimer.Start ();

			_circuit.NewAudioRecorder = f => new XnaAudioRecorder (f, Dispatcher);
			// Each player is registered so OnNavigatingFrom can stop it.
			_circuit.NewAudioPlayer = f => {
				var player = new SilverlightAudioPlayer (f, LayoutRoot);
				_players.Add (player);
				return player;
			};

			// Set only on supporting devices; the sensor itself starts lazily on the first read.
			if (Accelerometer.IsSupported) {
				_circuit.GetCurrentAccel = GetCurrentAccel;
			}

			_firstFrame = true;
			CircuitLayer.ResetGraphics ();
			CircuitLayer.Start ();

			_updater = new CircuitUpdater (Circuit);
			_updater.Run ();
		}

		void _circuit_ThemeChanged ()
		{
			var bgBrush = _circuit.Theme.BackgroundColor.GetBrush ();
			Background = bgBrush;
			LayoutRoot.Background = bgBrush;
		}

		/// <summary>
		/// Each part is null-checked, so this also runs before any circuit exists, as
		/// InitializeCircuit does. Detaching the handlers stops a discarded circuit from updating
		/// this page.
		/// </summary>
		void KillCircuit ()
		{
			_shouldShowEditMenu = false;

			if (_updater != null) {
				_updater.Stop ();
				_updater = null;
			}
			if (_circuit != null) {
				_circuit.GetCurrentAccel = null;
				_circuit.FinalStop ();
				_circuit.PropertyChanged -= _circuit_PropertyChanged;
				_circuit.Error -= _circuit_Error;
				_circuit.ThemeChanged -= _circuit_ThemeChanged;
				_circuit = null;
			}
			if (_accel != null) {
				_accel.Stop ();
				_accel.CurrentValueChanged -= _accel_CurrentValueChanged;
				_accel = null;
			}
			if (_xnaTimer != null) {
				_xnaTimer.Stop ();
				_xnaTimer = null;
			}
			CircuitLayer.ResetGraphics ();
		}

		/// <summary>
		/// Exceptions are logged rather than allowed to escape the timer tick.
		/// </summary>
		void TickXna (object sender, EventArgs e)
		{
			try {
				Microsoft.Xna.Framework.FrameworkDispatcher.Update ();
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

		void _circuit_Error (object sender, ErrorEventArgs e)
		{
			// UI changes go through the Dispatcher, so the event may be raised on any thread.
			Dispatcher.BeginInvoke (() => {
				ErrorTextBlock.Text = e.Message;
				ErrorBorder.Visibility = Visibility.Visible;
			});
		}

		void _circuit_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "HasError") {
				// Read before posting, so the queued action uses the value current at the time of
				// the event.
				bool hasError = _circuit.HasError;
				Dispatcher.BeginInvoke (() => {
					ErrorBorder.Visibility = hasError ? Visibility.Visible : Visibility.Collapsed;
				});
			}
		}

		void _accel_CurrentValueChanged (object sender, SensorReadingEventArgs<AccelerometerReading> e)
		{
			var reading = e.SensorReading;
			_accelVal [0] = reading.Acceleration.X;
			_accelVal [1] = reading.Acceleration.Y;
			_accelVal [2] = reading.Acceleration.Z;
		}

		/// <summary>
		/// On the first call, sensor creation is queued onto the UI thread, and zeros are returned
		/// until readings arrive.
		/// </summary>
		void GetCurrentAccel (double[] accel)
		{
			if (_accel == null && !_accelStarting) {
				_accelStarting = true;
				Dispatcher.BeginInvoke (() => {
					_accel = new Accelerometer ();
					_accel.CurrentValueChanged += _accel_CurrentValueChanged;
					_accel.Start ();
				});
			}
			accel [0] = _accelVal [0];
			accel [1] = _accelVal [1];
			accel [2] = _accelVal [2];
		}

		void CircuitLayer_DrewFrame (object sender, EventArgs e)
		{
			if (_firstFrame) {
				//
				// Zoom all the way to fit the material
				//
				var bbox = _circuit.CircuitBoundingBox;
				// For an empty circuit, an 8-grid-square box centred on the canvas is fitted
				// instead.
				if (bbox.Width <= 0 || bbox.Height <= 0) {
					bbox.Width = 8 * _circuit.GridSize;
					bbox.Height = bbox.Width;
					bbox.X = (_circuit.CanvasSizeInPixels.Width - bbox.Width) / 2;
					bbox.Y = (_circuit.CanvasSizeInPixels.Height - bbox.Height) / 2;
				}
				var cw = CircuitLayer.ActualWidth;
				var ch = CircuitLayer.ActualHeight;
				// Fit: for a 480x800 layer and a 200x100 box at (100,50), z = min(2.4, 8) = 2.4,
				// ox = 0 and oy = 280, so the translate is (-240, 160) and the box's top-left
				// lands at (0, 280).
				var rw = cw / bbox.Width;
				var rh = ch / bbox.Height;
				var z = Math.Min (rw, rh);
				var w = z * bbox.Width;
				var h = z * bbox.Height;
				var ox = (cw - w) / 2;
				var oy = (ch - h) / 2;
				_scaleTx.ScaleX = z;
				_scaleTx.ScaleY = z;
				_translateTx.X = -(bbox.X * z - ox);
				_translateTx.Y = -(bbox.Y * z - oy);

				// The centre of the fitted box becomes the editor's last point, which Paste uses.
				_editor.LastCircuitPoint = new CircuitPoint (bbox.X + bbox.Width / 2, bbox.Y + bbox.Height / 2);

				_firstFrame = false;
			}
		}

		public void OnSelectedElementChanged (CircuitElm elm)
		{
		}

		void HandlePinchStarted (object sender, PinchStartedGestureEventArgs e)
		{
			_pinchStartScale = _scaleTx.ScaleX;
			_pinchStartTx = _translateTx.X;
			_pinchStartTy = _translateTx.Y;
			_pinchStartPoint = e.GetPosition (CircuitLayer);
		}

		/// <summary>
		/// The zoom at which the whole canvas fits the page, based on the page size; it returns 1
		/// before layout has given a size.
		/// </summary>
		double MinScale {
			get {
				var cw = ActualWidth;
				var ch = ActualHeight;
				if (cw > 0 && ch > 0) {
					var rw = cw / _circuit.CanvasSizeInPixels.Width;
					var rh = ch / _circuit.CanvasSizeInPixels.Height;
					return Math.Min (rw, rh);
				}
				return 1;
			}
		}

		void HandlePinchDelta (object sender, PinchGestureEventArgs e)
		{
			if (_editor.IsMoveMode) {
				// DistanceRatio is measured from the pinch start; a scale outside [MinScale,
				// MaxScale] is ignored rather than clamped.
				var s = e.DistanceRatio;
				var nextScale = _pinchStartScale * s;
				if (MinScale <= nextScale && nextScale <= MaxScale) {

					// Translate is used when zooming to keep the focus point constant

					_scaleTx.ScaleX = nextScale;
					_scaleTx.ScaleY = nextScale;
					// Keeps the pinch point fixed on screen: t' = t0 + p * s0 * (1 - s). For p =
					// 100, s0 = 2, t0 = -50 and s = 1.5, t' = -150, and p maps to 150 both before
					// and after.
					var ntx = _pinchStartPoint.X * _pinchStartScale * (1 - s) + _pinchStartTx;
					var nty = _pinchStartPoint.Y * _pinchStartScale * (1 - s) + _pinchStartTy;
					_translateTx.X = ntx;
					_translateTx.Y = nty;
				}
			}
		}

		/// <summary>
		/// Restores the four XAML buttons; called when wiring mode ends.
		/// </summary>
		void SetMainAppbar ()
		{
			ApplicationBar.Buttons.Clear ();
			ApplicationBar.Buttons.Add (_editButton);
			ApplicationBar.Buttons.Add (_wireButton);
			ApplicationBar.Buttons.Add (_meterButton);
			ApplicationBar.Buttons.Add (_scopeButton);
		}

		void SetWireAppbar ()
		{
			ApplicationBar.Buttons.Clear ();
			ApplicationBar.Buttons.Add (_doneButton);
		}

		void Appbar_Settings (object sender, EventArgs e)
		{
			// The circuit is passed to the Inspector through its store, with the returned key
			// placed in the query string.
			NavigationService.Navigate (new Uri ("/Inspector.xaml?editable=" + Inspector.NavStore.Store (Circuit), UriKind.Relative));
		}

		void Appbar_Share (object sender, EventArgs e)
		{
			NavigationService.Navigate (new Uri ("/Share.xaml?circuit=" + Share.CircuitNavStore.Store (Circuit), UriKind.Relative));
		}

		void Appbar_Redo (object sender, EventArgs e)
		{
			Circuit.Redo ();
		}

		void Appbar_Undo (object sender, EventArgs e)
		{
			Circuit.Undo ();
		}

		void Appbar_Done (object sender, EventArgs e)
		{
			_editor.SetMoveMode ();
		}

		void Appbar_Add (object sender, EventArgs e)
		{
			_adding = true;
			App.ViewModel.LastPickedElement = null;
			NavigationService.Navigate (new Uri ("/Library.xaml", UriKind.Relative));
		}

		void Appbar_Edit (object sender, EventArgs e)
		{
			// With exactly one selected element the inspector opens; with more than one, nothing
			// happens.
			var elms = Circuit.GetSelectedElements ();
			if (elms.Count == 0) {
				MessageBox.Show (
					"Select an element, then press the Meter button to view its information.",
					"Nothing Selected",
					MessageBoxButton.OK);
			}
			else if (elms.Count == 1) {
				NavigationService.Navigate (new Uri ("/Inspector.xaml?elements=" + Inspector.NavStore.Store (Circuit.GetSelectedElements ()), UriKind.Relative));
			}
		}

		public void ShowElementEditor (CircuitElm elm)
		{
			NavigationService.Navigate (new Uri ("/Inspector.xaml?elements=" + Inspector.NavStore.Store (new List<CircuitElm> { elm }), UriKind.Relative));
		}

		void Appbar_Wire (object sender, EventArgs e)
		{
			SetWireAppbar ();
			_editor.SetWiringMode ();
		}

		void Appbar_Scope (object sender, EventArgs e)
		{
			// Reuses the active scope or adds a new one. With exactly one selection the scope
			// tracks that element; otherwise its auto-added tracks are cleared.
			var scope = _circuit.ActiveScope;
			if (scope == null) {
				scope = new Scope ();
				_circuit.AddScope (scope);
			}
			var elms = _circuit.GetSelectedElements ();
			if (elms.Count == 1) {
				scope.SetSelectedElementTracks (elms [0]);
			} else {
				scope.CleanoutAutoAddedTracks ();
			}
			NavigationService.Navigate (new Uri ("/Scope.xaml?key=" + ScopeView.NavStore.Store (scope), UriKind.Relative));
		}

		/// <summary>
		/// Panning is clamped so the canvas keeps its left edge at or left of cw/4 and its right
		/// edge at or right of 3cw/4. For cw = 480, a canvas width of 1000 and scale 1, tx lies in
		/// [-640, 120]. Pinch zoom does not apply this clamp.
		/// </summary>
		public void Translate (PointF superViewDelta)
		{
			var tx = _translateTx.X + superViewDelta.X;
			var ty = _translateTx.Y + superViewDelta.Y;
			
			var cw = CircuitLayer.ActualWidth;
			var ch = CircuitLayer.ActualHeight;
			
			var minX = -_circuit.CanvasSizeInPixels.Width * _scaleTx.ScaleX + 3 * cw / 4;
			var minY = -_circuit.CanvasSizeInPixels.Height * _scaleTx.ScaleY + 3 * ch / 4;
			var maxX = cw / 4;
			var maxY = ch / 4;
			
			tx = Math.Max (tx, minX);
			ty = Math.Max (ty, minY);
			tx = Math.Min (tx, maxX);
			ty = Math.Min (ty, maxY);
			
			_translateTx.X = tx;
			_translateTx.Y = ty;
		}

		public void RedrawInter ()
		{
		}

		public void RedrawCircuit ()
		{
		}

		/// <summary>
		/// Disables touch on the layer so only the menu takes input. Cut, copy, delete and
		/// select-more appear only when something is selected, and the menu is centred vertically.
		/// </summary>
		void ShowEditMenu ()
		{
			if (!_showingEditMenu) {
				_menuZIndex = MenuContainer.GetValue (Canvas.ZIndexProperty);

				// Now we need to disable all of the other touch stuff, so the menu will be touch-enabled
				CircuitLayer.TouchEnabled = false;

				// Determine how many buttons to show
				var selectedElements = _circuit.GetSelectedElements ();

				// defaults to 2, we'll multiply this by the button height.
				var numberOfButtons = 2;
				if (selectedElements.Count > 0) {
					CutEditMenu.Visibility = Visibility.Visible;
					CopyEditMenu.Visibility = Visibility.Visible;
					DeleteEditMenu.Visibility = Visibility.Visible;
					SelectMoreEditMenu.Visibility = Visibility.Visible;
					numberOfButtons += 4;
				} else {
					CutEditMenu.Visibility = Visibility.Collapsed;
					CopyEditMenu.Visibility = Visibility.Collapsed;
					DeleteEditMenu.Visibility = Visibility.Collapsed;
					SelectMoreEditMenu.Visibility = Visibility.Collapsed;
				}

				var padding = 24;
				var buttonHeight = 70;
				var containerHeight = CircuitLayer.ActualHeight;
				// For an 800-pixel layer with 6 buttons: (800 - 48 - 420) / 2 = 166 pixels above
				// and below.
				var verticalPadding = (containerHeight - (padding * 2) - (numberOfButtons * buttonHeight)) / 2;
				MenuContainer.Margin = new Thickness (0, verticalPadding, 0, verticalPadding);
				// Raised above the other canvas children; HideEditMenu restores the saved value.
				MenuContainer.SetValue (Canvas.ZIndexProperty, 10000);
				MenuContainer.Visibility = Visibility.Visible;

				_showingEditMenu = true;
			}
		}

		void HideEditMenu ()
		{
			if (_showingEditMenu) {
				MenuContainer.SetValue (Canvas.ZIndexProperty, _menuZIndex);
				MenuContainer.Visibility = Visibility.Collapsed;

				// Turn everything else back on
				CircuitLayer.TouchEnabled = true;

				_showingEditMenu = false;
			}
		}

		public void ShowSelectionEditMenu (CanvasTouch selAreaTouch, bool touchingElement)
		{
		}

		public void HideSelectionEditMenu ()
		{
		}

		/// <summary>
		/// While the menu is open, Back closes the menu instead of leaving the page.
		/// </summary>
		void PhoneApplicationPage_BackKeyPress (object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (_showingEditMenu) {
				HideEditMenu ();
				e.Cancel = true;
			}
		}

		/// <summary>
		/// A press while the menu is open only closes it. Otherwise a 0.1 s timer polls and opens
		/// the menu once the press has lasted 0.5 s; a new timer is created only when none exists,
		/// and it discards itself once the flag clears.
		/// </summary>
		void CircuitLayer_MouseLeftButtonDown (object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (_showingEditMenu) {
				HideEditMenu ();
				return;
			}

			// Now let's have someone press and hold to activate the edit menu
			_shouldShowEditMenu = true;
			_showEditMenuStartTime = DateTime.UtcNow;
			_editMenuStartPos = e.GetPosition (this);
			if (_editMenuTimer == null) {
				_editMenuTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds (0.1) };
				_editMenuTimer.Tick += (a, b) => {
					if (!_shouldShowEditMenu) {
						_editMenuTimer.Stop ();
						_editMenuTimer = null;
					}
					if (_shouldShowEditMenu) {
						if ((DateTime.UtcNow - _showEditMenuStartTime).TotalSeconds >= 0.5) {
							_editMenuTimer.Stop ();
							_editMenuTimer = null;
							ShowEditMenu ();
						}
					}
				};
				_editMenuTimer.Start ();
			}
		}

		void CircuitLayer_MouseLeftButtonUp (object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			_shouldShowEditMenu = false;
		}

		void CircuitLayer_MouseMove (object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (_shouldShowEditMenu) {
				Point currentPos = e.GetPosition (this);
				var x = _editMenuStartPos.X - currentPos.X;
				var y = _editMenuStartPos.Y - currentPos.Y;
				var deltaDist = Math.Sqrt (x * x + y * y);
				// Movement of more than 10 pixels from the press point counts as a drag, not a
				// hold.
				if (deltaDist > 10.0) {
					_shouldShowEditMenu = false;
				}
			}
		}

		void CircuitLayer_MouseLeave (object sender, System.Windows.Input.MouseEventArgs e)
		{
			_shouldShowEditMenu = false;
		}

		/// <summary>
		/// Each change is wrapped in a labelled BeginEdit/EndEdit pair, and the menu is hidden
		/// afterwards.
		/// </summary>
		void CutEditMenu_Tap (object sender, System.Windows.Input.GestureEventArgs e)
		{
			// The user chose cut, so cut!
			Circuit.BeginEdit ("Cut");
			Circuit.CutSelection ();
			Circuit.EndEdit ();

			// Hide the edit menu
			HideEditMenu ();
		}

		void CopyEditMenu_Tap (object sender, System.Windows.Input.GestureEventArgs e)
		{
			// The user chose copy, so copy
			Circuit.BeginEdit ("Copy");
			Circuit.CopySelection ();
			Circuit.EndEdit ();

			// Hide the edit menu
			HideEditMenu ();
		}

		void PasteEditMenu_Tap (object sender, System.Windows.Input.GestureEventArgs e)
		{
			// The user chose paste, so paste
			Circuit.BeginEdit ("Paste");
			// Pastes at the editor's last point, which the first-frame fit initially sets to the
			// circuit's centre.
			Circuit.Paste (_editor.LastCircuitPoint);
			Circuit.EndEdit ();

			// Hide the edit menu
			HideEditMenu ();
		}

		void DeleteEditMenu_Tap (object sender, System.Windows.Input.GestureEventArgs e)
		{
			// The user chose delete, so delete
			Circuit.BeginEdit ("Delete");
			Circuit.DeleteSelection ();
			Circuit.EndEdit ();

			// Hide the edit menu
			HideEditMenu ();
		}

		/// <summary>
		/// Expanding or selecting the selection is not wrapped in an edit.
		/// </summary>
		void SelectModeEditMenu_Tap (object sender, System.Windows.Input.GestureEventArgs e)
		{
			Circuit.ExpandSelection ();

			// Hide the edit menu
			HideEditMenu ();
		}

		void SelectAllEditMenu_Tap (object sender, System.Windows.Input.GestureEventArgs e)
		{
			Circuit.SelectAll ();

			// Hide the edit menu
			HideEditMenu ();
		}
	}
}
