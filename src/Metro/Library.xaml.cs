using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Circuit.Metro.ViewModels;

namespace Circuit.Metro
{
	public partial class Library : PhoneApplicationPage
	{
		public Library ()
		{
			InitializeComponent ();
			DataContext = LibraryViewModel.Shared;
		}

		/// <summary>
		/// The picked part is left on the main view model for the circuit page, which adds it when
		/// it comes back.
		/// </summary>
		void Elements_SelectionChanged (object sender, SelectionChangedEventArgs e)
		{
			App.ViewModel.LastPickedElement = (LibraryElementViewModel)e.AddedItems[0];
			NavigationService.GoBack ();
		}
	}
}
