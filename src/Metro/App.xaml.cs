using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Circuit;
using System.Threading;
using Circuit.Metro.ViewModels;
using Microsoft.Phone.Reactive;

namespace Circuit.Metro
{
    public partial class App : Application, IApp
    {
		#region IApp implementation

		public string Url { get { return "http://circuit-app.example"; } }
		public string FullName { get { return "iCircuit"; } }
		public string Version { get { return "1.3"; } }

		/// <summary>
		/// Starts false, so no licence query runs unless Launching resets it to null; the first
		/// read after that asks LicenseInformation once and caches the answer.
		/// </summary>
		bool? _isTrial = false;
		public bool IsTrial {
			get {
				if (_isTrial == null) {
					CheckLicense ();
				}
				return _isTrial.Value;
			}
		}
		Microsoft.Phone.Marketplace.LicenseInformation _licenseInfo = new Microsoft.Phone.Marketplace.LicenseInformation ();

		void CheckLicense ()
		{
			_isTrial = _licenseInfo.IsTrial ();
		}

		public static App Inst { get; private set; }

		public UserInterfaceIdiom UserInterfaceIdiom {
			get { return UserInterfaceIdiom.Phone; }
		}

		static MainViewModel viewModel = null;
		
		/// <summary>
		/// A static ViewModel used by the views to bind against.
		/// </summary>
		/// <returns>The MainViewModel object.</returns>
		public static MainViewModel ViewModel {
			get {
				// Delay creation of the view model until necessary
				if (viewModel == null) {
					viewModel = new MainViewModel ();
				}

				return viewModel;
			}
		}

		public void BeginForeground (Action action)
		{
		}

		public void BeginBackground (Action action)
		{
			// Runs the action on a thread-pool thread; UI objects touched from it need the
			// dispatcher.
			ThreadPool.QueueUserWorkItem (a => action ());
		}
		#endregion

		#region UI State

		public UIState UIState { get; private set; }

		public void SaveUIState ()
		{
		}

		#endregion

		#region App

		/// <summary>
		/// Provides easy access to the root frame of the Phone Application.
		/// </summary>
		/// <returns>The root frame of the Phone Application.</returns>
		public PhoneApplicationFrame RootFrame { get; private set; }

		/// <summary>
		/// Constructor for the Application object.
		/// </summary>
		public App ()
		{
			this.UIState = new UIState ();

			// Global handler for uncaught exceptions. 
			Inst = this;
			// Hooked before InitializeComponent so exceptions thrown during startup already reach
			// the handler.
			UnhandledException += Application_UnhandledException;

			// Standard Silverlight initialization
			InitializeComponent ();

			// Phone-specific initialization
			InitializePhoneApplication ();
		}

		// Code to execute when the application is launching (eg, from Start)
		// This code will not execute when the application is reactivated
		private void Application_Launching (object sender, LaunchingEventArgs e)
		{
			// Only a fresh launch forces a new licence check; activation keeps the cached value.
			_isTrial = null;
		}

		// Code to execute when the application is activated (brought to foreground)
		// This code will not execute when the application is first launched
		private void Application_Activated (object sender, ActivatedEventArgs e)
		{
		}

		// Code to execute when the application is deactivated (sent to background)
		// This code will not execute when the application is closing
		private void Application_Deactivated (object sender, DeactivatedEventArgs e)
		{
		}

		// Code to execute when the application is closing (eg, user hit Back)
		// This code will not execute when the application is deactivated
		private void Application_Closing (object sender, ClosingEventArgs e)
		{
		}

		// Code to execute if a navigation fails
		private void RootFrame_NavigationFailed (object sender, NavigationFailedEventArgs e)
		{
			if (System.Diagnostics.Debugger.IsAttached) {
				// A navigation has failed; break into the debugger
				System.Diagnostics.Debugger.Break ();
			}
		}

		// Code to execute on Unhandled Exceptions
		[SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catching all for global handler"), SuppressMessage ("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "By definition it won't be null"), SuppressMessage ("Microsoft.Usage", "CA2204:Literals should be spelled correctly", MessageId = "UnhandledException", Justification = "Name required by platform")]
		private void Application_UnhandledException (object sender, ApplicationUnhandledExceptionEventArgs e)
		{
			if (System.Diagnostics.Debugger.IsAttached) {
				// An unhandled exception has occurred; break into the debugger
				System.Diagnostics.Debugger.Break ();
			}

			// Reduces each frame to its method name with shortened prefixes, so "   at
			// Circuit.Foo.Bar(Int32 x)" becomes "C.Foo.Bar".
			var frames = (e.ExceptionObject.StackTrace.Split (new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Select (f => new { f, tf = f.Trim () }).Select (a => new { a, i = a.tf.IndexOf ("at ") }).Select (a => new { a, t = a.i >= 0 ? a.a.tf.Substring ("at ".Length) : a.a.tf }).Select (a => new { a, j = a.t.IndexOf ("(") }).Select (a => new { a, nop = a.j >= 0 ? a.a.t.Substring (0, a.j) : a.a.t }).Select (a => a.nop.Replace ("System.Windows.", "SW.").Replace ("CrossGraphics.SilverlightGraphics.", "CGS.").Replace ("Circuit.", "C."));
			var framesA = frames.ToArray ();
			// Skips leading MS.Internal frames so the listed ones begin past the platform
			// internals.
			var startAt = framesA.TakeWhile (f => f.StartsWith ("MS.Internal")).Count ();
			var index = 1;
			// Keeps at most 5 frames numbered from 1; index advances during enumeration, so this
			// sequence must be enumerated only once.
			var frameAndIndices = framesA.Skip (startAt).Take (5).Select (f => (index++) + ". " + f);

			var theStack = string.Join ("\r\n", frameAndIndices);

			// e.Handled stays false, so the runtime ends the app once the dialog is closed.
			MessageBox.Show ("An unrecoverable error has occurred and the app will be shut down. I'm sorry. " +
				"Please email support@circuit-app.example with the following technical details:\r\n\r\n" +
				e.ExceptionObject.Message + "\r\n" + theStack, "Unrecoverable Error", MessageBoxButton.OK);
		}

		// Do not add any additional code to this method
		private void InitializePhoneApplication ()
		{
			// Prevents building a second frame if this is called again.
			if (phoneApplicationInitialized) {
				return;
			}

			// Create the frame but don't set it as RootVisual yet; this allows the splash
			// screen to remain active until the application is ready to render.
			RootFrame = new PhoneApplicationFrame ();
			// Navigated fires on every navigation, so the handler unhooks itself after the first
			// one.
			RootFrame.Navigated += CompleteInitializePhoneApplication;

			// Handle navigation failures
			RootFrame.NavigationFailed += RootFrame_NavigationFailed;

			// Ensure we don't initialize again
			phoneApplicationInitialized = true;
		}

		bool phoneApplicationInitialized;

		// Do not add any additional code to this method
		private void CompleteInitializePhoneApplication (object sender, NavigationEventArgs e)
		{
			// Set the root visual to allow the application to render
			if (RootVisual != RootFrame) {
				RootVisual = RootFrame;
			}

			// Remove this handler since it is no longer needed
			RootFrame.Navigated -= CompleteInitializePhoneApplication;
		}

		#endregion
    }
}
