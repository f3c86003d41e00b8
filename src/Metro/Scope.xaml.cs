using System;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Circuit.Metro.Views
{
	/// <summary>
	/// Shows a scope full screen; it keeps recording while the circuit page's simulation runs.
	/// </summary>
	public partial class ScopeView : PhoneApplicationPage
	{
		public static readonly TempStore<Scope> NavStore = new TempStore<Scope> ();

		Scope _scope;

		public ScopeView ()
		{
			InitializeComponent ();
		}

		protected override void OnNavigatedTo (NavigationEventArgs e)
		{
			base.OnNavigatedTo (e);

			// Fetch removes the key, so coming back from the settings page keeps the scope held.
			if (_scope == null && NavigationContext.QueryString.ContainsKey ("key")) {
				_scope = NavStore.Fetch (NavigationContext.QueryString ["key"]);
				ScopeCanvas.Delegate = _scope;
			}
			ScopeCanvas.Start ();
		}

		protected override void OnNavigatedFrom (NavigationEventArgs e)
		{
			base.OnNavigatedFrom (e);
			ScopeCanvas.Stop ();
		}

		void Appbar_Settings (object sender, EventArgs e)
		{
			NavigationService.Navigate (new Uri ("/Inspector.xaml?editable=" + Inspector.NavStore.Store (_scope), UriKind.Relative));
		}
	}
}
