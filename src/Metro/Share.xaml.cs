/*
 * A phone page that receives a circuit through a static TempStore, keyed by a query-string id, and
 * offers two ways to share it. ShareToGallery passes the circuit to the upload page through that
 * page's own store. ShareToMediaLibrary renders the circuit to a JPEG and saves it in the phone's
 * picture library. The list-item handlers give a pressed look by shifting and shrinking the item,
 * and undo it on release or leave.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Xna.Framework.Media;

namespace Circuit.Metro
{
	public partial class Share : PhoneApplicationPage
	{
		public static readonly TempStore<CirSim> CircuitNavStore = new TempStore<CirSim>();

		public Share ()
		{
			InitializeComponent ();
		}
		private CirSim _circuit;

		protected override void OnNavigatedTo (NavigationEventArgs e)
		{
			base.OnNavigatedTo (e);

			// Fetch removes the key, so the null check keeps the first fetched circuit when the
			// page is navigated to again.
			if (_circuit == null && NavigationContext.QueryString.ContainsKey ("circuit")) {
				_circuit = CircuitNavStore.Fetch (NavigationContext.QueryString["circuit"]);
			}
		}

		void ShareToGallery (object sender, System.Windows.Input.GestureEventArgs e)
		{
			// Each tap stores the circuit under a fresh key for the upload page.
			NavigationService.Navigate (new Uri ("/UploadToGallery.xaml?circuit="+UploadToGallery.CircuitNavStore.Store (_circuit), UriKind.Relative));
		}

		void ShareToMediaLibrary (object sender, System.Windows.Input.GestureEventArgs e)
		{
			if (_circuit == null)
				return;
			
			//
			// Produce the image
			//
			var stream = new System.IO.MemoryStream ();
			var box = _circuit.CircuitBoundingBox;
			// A degenerate bounding box side falls back to 256 pixels, so a 0 by 120 box renders
			// at 256 by 120.
			if (box.Width <= 0) box.Width = 256;
			if (box.Height <= 0) box.Height = 256;
			var bmp = ImageExporter.CreateBitmap (_circuit, box.Width, box.Height);
			bmp.SaveJpeg (stream, bmp.PixelWidth, bmp.PixelHeight, 0, 100);
			// Rewinds the stream so SavePicture reads the JPEG from its start.
			stream.Position = 0;
			
			//
			// Save it
			//
			var library = new MediaLibrary ();
			// The picture name is the repository name followed by the current date and time in the
			// short general format.
			var n = string.Format ("{0} {1}", _circuit.Repository.Name, DateTime.Now.ToString ("g"));
			var pic = library.SavePicture (n, stream);
			
			//
			// Notify the user
			//
			string msg = string.Format ("An image of the circuit is now saved as \"{0}\" in the \"{1}\" album in the Pictures app.", pic.Name, pic.Album);
			library.Dispose ();
			stream.Dispose ();
			MessageBox.Show (msg, "Success!", MessageBoxButton.OK);
		}

		private void ListBoxItem_MouseLeftButtonDown (object sender, MouseButtonEventArgs e)
		{
			var item = (UIElement)sender;
			var tg = new TransformGroup ();
			tg.Children.Add (new TranslateTransform { X = 4, Y = 4 });
			// The item is shifted by 4 pixels and then shrunk slightly to look pressed.
			tg.Children.Add (new ScaleTransform { ScaleX = 0.95, ScaleY = 0.9 });
			item.RenderTransform = tg;
		}
		private void ListBoxItem_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
		{
			var item = (UIElement)sender;
			item.RenderTransform = null;
		}
		private void TextBlock_MouseLeave (object sender, System.Windows.Input.MouseEventArgs e)
		{
			var item = (UIElement)sender;
			item.RenderTransform = null;
		}
	}
}
