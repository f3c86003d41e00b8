using System;
using System.Net;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Circuit.Metro
{
	/// <summary>
	/// Posts the circuit's name and dump as a form to the gallery on the app's web site.
	/// </summary>
	public partial class UploadToGallery : PhoneApplicationPage
	{
		public static readonly TempStore<CirSim> CircuitNavStore = new TempStore<CirSim> ();

		CirSim _circuit;

		public UploadToGallery ()
		{
			InitializeComponent ();
		}

		protected override void OnNavigatedTo (NavigationEventArgs e)
		{
			base.OnNavigatedTo (e);

			if (_circuit == null && NavigationContext.QueryString.ContainsKey ("circuit")) {
				_circuit = CircuitNavStore.Fetch (NavigationContext.QueryString ["circuit"]);
				NameText.Text = _circuit.Repository.Name;
			}
		}

		void UploadButton_Click (object sender, RoutedEventArgs e)
		{
			UploadButton.IsEnabled = false;
			StatusText.Text = "Uploading...";

			var body = "name=" + HttpUtility.UrlEncode (_circuit.Repository.Name) +
				"&dump=" + HttpUtility.UrlEncode (_circuit.DumpCircuit ());
			var client = new WebClient ();
			client.Headers ["Content-Type"] = "application/x-www-form-urlencoded";
			client.UploadStringCompleted += HandleUploadStringCompleted;
			client.UploadStringAsync (new Uri (App.Inst.Url + "/gallery", UriKind.Absolute), "POST", body);
		}

		/// <summary>
		/// WebClient reports back on the thread that started it, here the UI thread.
		/// </summary>
		void HandleUploadStringCompleted (object sender, UploadStringCompletedEventArgs e)
		{
			UploadButton.IsEnabled = true;
			if (e.Error == null) {
				StatusText.Text = "Your circuit is now in the online gallery.";
			} else {
				StatusText.Text = "The upload did not work: " + e.Error.Message;
			}
		}
	}
}
