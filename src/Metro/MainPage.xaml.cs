/*
 * Main pivot page that lists the user's circuits and the bundled examples held by App.ViewModel.
 * On first load it scans the folders if needed and reopens the last opened circuit. Opening a
 * circuit puts its repository into CircuitView.NavStore and navigates with the returned key.
 * Coming back drops that circuit's cached thumbnail and title and rescans the folders. Thumbnails
 * load one per timer tick until none is missing. Context-menu handlers pin, share, duplicate or
 * trash a circuit, and app-bar handlers open a web page or a support e-mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Circuit.Metro.ViewModels;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Info;

namespace Circuit.Metro
{
    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();
            Loaded += MainPage_Loaded;
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the page is shown, and the flag limits this setup to
            // the first time.
            if (_firstLoad)
            {
                _firstLoad = false;
                // Folders are scanned here only if RefreshAllFolders has not already set
                // IsDataLoaded.
                if (!App.ViewModel.IsDataLoaded) {
                    App.ViewModel.RefreshAllFolders();
                    RefreshThumbnails();
                }
                DataContext = App.ViewModel;
                MainPivot.Title = App.Inst.FullName + " " + App.Inst.Version;
                // In trial mode LastCircuitPath reads as empty, so nothing reopens. If the saved
                // path matches no listed circuit, nothing opens either.
                if (!string.IsNullOrEmpty(App.ViewModel.LastCircuitPath)) {
                    var cvm = App.ViewModel.GetViewModelFromPath(App.ViewModel.LastCircuitPath);
                    if (cvm != null) {
                        LoadCircuit(cvm);
                    }
                }
            }
        }

        private bool _firstLoad = true;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // _cv is set only by LoadCircuit, so a non-null value means the user is returning from
            // the circuit view. The saved path is cleared so the next launch does not reopen that
            // circuit, and the cached thumbnail and title are dropped so edits show.
            if (_cv != null) {
                App.ViewModel.LastCircuitPath = "";
                _cv.InvalidateThumbnail();
                _cv.InvalidateTitle();
                _cv = null;
                App.ViewModel.RefreshAllFolders();
            }
            RefreshThumbnails();
        }

        private void RefreshThumbnails()
        {
            var circuits = App.ViewModel.Home.Concat(App.ViewModel.Examples).ToList();
            // A 10 ms timer loads one missing thumbnail per tick, so the UI thread gets control
            // back between loads. It stops itself once LoadNextThumbnail finds none left.
            var thumbTimer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(10.0), };
            thumbTimer.Tick += (a, b) =>
                {
                    if (!LoadNextThumbnail(circuits)) {
                        thumbTimer.Stop();
                    }
                };
            // The first thumbnail loads at once instead of waiting for the first tick.
            LoadNextThumbnail(circuits);
            thumbTimer.Start();
        }

        /// <summary>
        /// Picks the first circuit in list order whose Thumbnail is null, loads it and returns
        /// true, or returns false when every circuit has one. The timer loop ends only if
        /// LoadThumbnail leaves Thumbnail non-null.
        /// </summary>
        private bool LoadNextThumbnail(List<CircuitViewModel> circuits)
        {
            CircuitViewModel vm = null;
            foreach (var c in circuits) {
                if (c.Thumbnail == null) {
                    vm = c;
                    break;
                }
            }

            if (vm != null) {
                vm.LoadThumbnail();
                return true;
            }
            else {
                return false;
            }
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var panel = (Canvas)sender;
            // Shifts the tile 4 px right and down as press feedback. Capturing the mouse makes the
            // button-up event reach this panel even if the finger moves off it.
            panel.RenderTransform = new TranslateTransform { X = 4, Y = 4 };
            panel.CaptureMouse();
        }

        private void StackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var panel = (Canvas)sender;
            panel.RenderTransform = null;
            panel.ReleaseMouseCapture();
            var menu = (ContextMenu)panel.GetValue(ContextMenuService.ContextMenuProperty);
            // A press-and-hold opens the context menu, and in that case releasing must not also
            // open the circuit.
            if (!menu.IsOpen) {
                LoadCircuit((CircuitViewModel)panel.DataContext);
            }
        }

        private CircuitViewModel _cv;

        private void LoadCircuit(CircuitViewModel cv)
        {
            _cv = cv;
            ICircuitRepository repo = cv.Repository;
            // In trial mode the repository is wrapped in a MemoryUndoRepository before the circuit
            // view gets it, and no last path is recorded. Otherwise the path is saved so the
            // circuit reopens on the next launch.
            if (App.ViewModel.IsTrial)
            {
                repo = new MemoryUndoRepository(repo);
            }
            else
            {
                App.ViewModel.LastCircuitPath = cv.Repository.StoragePath;
            }
            // The repository passes through the static store, and the query carries only the key
            // that CircuitView uses to fetch it.
            NavigationService.Navigate(new Uri("/CircuitView.xaml?key=" + CircuitView.NavStore.Store(repo), UriKind.Relative));
        }

        private void NewButton_Click(object sender, EventArgs e)
        {
            // Creates storage under Home in a folder with a unique id, holding the default circuit
            // content.
            var r = IsolatedStorageRepository.Create("Home\\" + Uuid.NewUuid(), "New Circuit", IsolatedStorageRepository.DefaultCircuitDump);
            var cvm = new CircuitViewModel(r);
            // In trial mode the new files are deleted at once but the circuit still opens. In the
            // full version it is put at the top of Home.
            if (App.ViewModel.IsTrial) {
                r.DeleteAllFiles();
            }
            else {
                App.ViewModel.Home.Insert(0, cvm);
            }
            LoadCircuit(cvm);
        }

        /// <summary>
        /// The first app-bar button is enabled only on pivot items whose header Folder.CanAddTo
        /// accepts.
        /// </summary>
        private void MainPivot_LoadingPivotItem(object sender, PivotItemEventArgs e)
        {
            ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = Folder.CanAddTo(e.Item.Header.ToString());
        }

        /// <summary>
        /// Tile images read from isolated storage have to live under Shared\ShellContent, and the
        /// file is named after the repository's AppId.
        /// </summary>
        public static string GetThumbnailShellPath(IsolatedStorageRepository repo)
        {
            return "Shared\\ShellContent\\" + repo.AppId + ".jpg";
        }

        public static StandardTileData GetTileData(IsolatedStorageRepository repo)
        {
            // The background URI names the same file as GetThumbnailShellPath, written with
            // forward slashes for the isostore scheme.
            return new StandardTileData {
                Title = repo.Name,
                BackgroundImage = new Uri("isostore:/Shared/ShellContent/"+repo.AppId+".jpg", UriKind.Absolute),
            };
        }

        private void CircuitMenu_PinToStart(object sender, RoutedEventArgs e)
        {
            var mi = (MenuItem)sender;
            var vm = (CircuitViewModel)mi.DataContext;
            var repo = vm.Repository;

            var iso = IsolatedStorageFile.GetUserStoreForApplication();
            // Nothing is pinned if the circuit has no saved thumbnail.
            if (iso.FileExists(repo.ThumbnailPath))
            {
                iso.CopyFile(repo.ThumbnailPath, GetThumbnailShellPath(repo), true);

                var tileData = GetTileData(repo);

                var uri = "/CircuitView.xaml?path=" + Uri.EscapeDataString(repo.StoragePath);
                // Any existing tile for this circuit, found by its navigation URI, is deleted
                // first, because ShellTile.Create refuses a second tile with the same URI.
                var currTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains(uri));
                if (currTile != null) {
                    currTile.Delete();
                }

                ShellTile.Create(new Uri(uri, UriKind.Relative), tileData);
            }
        }

        private void CircuitMenu_Share(object sender, RoutedEventArgs e)
        {
            var mi = (MenuItem)sender;
            var vm = (CircuitViewModel)mi.DataContext;
            // The circuit passes through Share.CircuitNavStore, as the repository does in
            // LoadCircuit.
            NavigationService.Navigate(new Uri("/Share.xaml?circuit="+Share.CircuitNavStore.Store(vm.Circuit), UriKind.Relative));
        }

        private void CircuitMenu_Duplicate(object sender, RoutedEventArgs e)
        {
            var mi = (MenuItem)sender;
            var vm = (CircuitViewModel)mi.DataContext;

            // The copy goes into the same folder under a new unique id, holding the current
            // revision's content. The lists are then rebuilt from storage so the copy appears.
            IsolatedStorageRepository.Create(vm.Repository.Folder + "\\" + Uuid.NewUuid(),
                                             vm.Repository.Name + " Copy",
                                             vm.Repository.CurrentRevisionDump);

            App.ViewModel.RefreshAllFolders();
            RefreshThumbnails();
        }

        private void CircuitMenu_Delete(object sender, RoutedEventArgs e)
        {
            var mi = (MenuItem)sender;
            var vm = (CircuitViewModel)mi.DataContext;

            var result = MessageBox.Show("Do you want to delete this circuit?",
                "Confirm delete?", MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                // Deleting only moves the circuit to the Trash folder. RefreshAllFolders scans
                // only Home and Examples, so the circuit drops out of view.
                vm.Repository.Folder = "Trash";
                App.ViewModel.RefreshAllFolders();
                RefreshThumbnails();
            }
        }

        private void AppBar_HomePage(object sender, EventArgs e)
        {
            var task = new WebBrowserTask {
                Uri = new Uri("http://www.product-site.example", UriKind.Absolute),
            };
            task.Show();
        }

        private void AppBar_EmailSupport(object sender, EventArgs e)
        {
            // The body starts with blank lines for the user's message, followed by app version, OS
            // and device details.
            var emailComposeTask = new EmailComposeTask {
                To = "support@product-site.example",
                Subject = App.Inst.FullName + " WP7 " + App.Inst.Version + " Help",
                Body =
                    string.Format("\r\n\r\nVersion: WP7 {0}\r\nOS: {1}\r\nDevice: {2}\r\n",
                        App.Inst.Version,
                        Environment.OSVersion.Platform + " " + Environment.OSVersion.Version,
                        DeviceStatus.DeviceManufacturer + " " + DeviceStatus.DeviceName),
            };

            emailComposeTask.Show();
        }
    }
}
