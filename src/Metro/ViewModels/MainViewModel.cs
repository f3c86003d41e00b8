/*
 * Holds the main page's state: the Home and Examples circuit lists, the last opened circuit path
 * kept in application settings, and the trial-mode captions. RefreshAllFolders rebuilds both lists
 * from isolated-storage folders, reusing existing view models by storage path and sorting by
 * title. For Examples it also copies into storage each bundled example from the resource index
 * whose title is not present yet. DumpIso writes the storage tree as indented text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Shell;

namespace Circuit.Metro.ViewModels
{
    public class MainViewModel : ViewModel
    {
        public bool IsDataLoaded { get; private set; }

        public ObservableCollection<CircuitViewModel> Home { get; private set; }
        public ObservableCollection<CircuitViewModel> Examples { get; private set; }

        public LibraryElementViewModel LastPickedElement { get; set; }

        public string LastCircuitPath
        {
            get
            {
                // Trial mode always reports no last circuit, even though the setter still writes
                // one.
                if (IsTrial)
                {
                    return "";
                }
                else
                {
                    if (IsolatedStorageSettings.ApplicationSettings.Contains("LastCircuitPath"))
                    {
                        // A stored null or non-string value reads as empty.
                        return IsolatedStorageSettings.ApplicationSettings["LastCircuitPath"] as string ?? "";
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            set
            {
                // The settings indexer adds the key if it is missing and replaces it otherwise.
                IsolatedStorageSettings.ApplicationSettings["LastCircuitPath"] = value;
            }
        }

        public MainViewModel()
        {
            Home = new ObservableCollection<CircuitViewModel>();
            Examples = new ObservableCollection<CircuitViewModel>();
        }

        public string TrialCaption
        {
            get
            {
                return "You are using iCircuit in TRIAL mode. To enable all features, and to support the developer, go to the Marketplace and purchase the full app.\r\n\r\nWith the full version, you will see the list of circuits you have created here. With this trial, you will not be able to save circuits or share them.\r\n\r\nAll other features are enabled and working. Enjoy!";
            }
        }

        public Visibility TrialCaptionVisibility
        {
            get
            {
                return IsTrial ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string HomeCaption
        {
            get
            {
                return "To create circuits, press the the add button below.";
            }
        }

        public Visibility HomeCaptionVisibility
        {
            get
            {
                // Visible only while Home is empty.
                return Home.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void RefreshAllFolders()
        {
            RefreshFolder("Home", Home);
            // Both caption properties depend on Home, so their change notices come right after
            // Home is refreshed.
            NotifyPropertyChanged("HomeCaption");
            NotifyPropertyChanged("HomeCaptionVisibility");
            RefreshFolder("Examples", Examples);
            IsDataLoaded = true;
        }

        private void RefreshFolder(string dir, ICollection<CircuitViewModel> list)
        {
            // In trial mode every folder other than Examples is emptied without reading storage.
            if (IsTrial && dir != "Examples")
            {
                list.Clear();
                return;
            }

            var iso = IsolatedStorageFile.GetUserStoreForApplication();
            var cs = new List<CircuitViewModel>();

            if (!iso.DirectoryExists(dir)) {
                iso.CreateDirectory(dir);
            }

            // Each subdirectory of the folder holds one circuit repository.
            foreach (var d in iso.GetDirectoryNames(dir + "\\*"))
            {
                try
                {
                    var path = Path.Combine(dir, d);
                    // Reuses the existing view model for the same storage path, so cached state
                    // such as a loaded thumbnail is kept. Only new paths get a new view model.
                    var vm = list.FirstOrDefault(x => x.Repository.StoragePath == path);
                    if (vm == null) {
                        vm = new CircuitViewModel(new IsolatedStorageRepository(path));
                    }
                    cs.Add(vm);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            // Seeding runs after the scan, so examples already copied in earlier runs are matched
            // by title and not copied again.
            if (dir == "Examples") {
                LoadExamples(cs);
            }

            // The observable list is cleared and refilled in title order instead of being
            // replaced, so whatever is bound to it keeps the same collection.
            list.Clear();
            foreach (var vm in cs.OrderBy(x => x.Title))
            {
                list.Add(vm);
            }
        }

        private static void LoadExamples(ICollection<CircuitViewModel> list)
        {
            using (var s = Application.GetResourceStream(new Uri("Examples\\Index.txt", UriKind.Relative)).Stream)
            using (var r = new StreamReader(s))
            {
                // Index.txt names one example file per line. Reading stops at the end of the
                // stream or at the first blank line.
                var epath = r.ReadLine();
                while (epath != null) {
                    epath = epath.Trim();
                    if (string.IsNullOrEmpty(epath)) {
                        break;
                    }
                    // Underscores become spaces and the extension is dropped, so a line
                    // "Half_Adder.txt" gives the title "Half Adder".
                    var name = Path.GetFileNameWithoutExtension(epath.Replace('_', ' '));
                    var vm = list.Where(c => c.Title == name).FirstOrDefault();
                    if (vm == null) {
                        var dump = "";
                        using (var dumpReader = new StreamReader(
                            Application.GetResourceStream(new Uri("Examples\\" + epath, UriKind.Relative)).Stream,
                            Encoding.UTF8)) {
                            dump = dumpReader.ReadToEnd();
                        }
                        // Each missing example gets its own storage folder under Examples with a
                        // new unique id.
                        var repo = IsolatedStorageRepository.Create("Examples\\" + Uuid.NewUuid(), name, dump);
                        list.Add(new CircuitViewModel(repo));
                    }
                    epath = r.ReadLine();
                }
            }
        }

        public static string DumpIso()
        {
            var iso = IsolatedStorageFile.GetUserStoreForApplication();
            var w = new StringWriter();
            DumpIso("\\", iso, w, 0);
            return w.ToString();
        }

        private static void DumpIso(string root, IsolatedStorageFile iso, StringWriter o, int indent)
        {
            // Four spaces per nesting level.
            var indentText = new string(' ', indent * 4);
            try
            {
                // The pattern root plus "*" lists entries directly inside root. Each subdirectory
                // is listed and then recursed into, with its name and a backslash appended to
                // root.
                foreach (var f in iso.GetFileNames(root + "*"))
                {
                    o.Write(indentText);
                    o.WriteLine(f);
                }
                foreach (var d in iso.GetDirectoryNames(root + "*"))
                {
                    o.Write(indentText);
                    o.WriteLine(d);
                    DumpIso(root + d + "\\", iso, o, indent + 1);
                }
            } catch(Exception) {
            }
        }

        public CircuitViewModel GetViewModelFromPath(string path)
        {
            // Searches Home, then Examples, and returns null when no circuit has exactly that
            // storage path.
            return Home.Concat(Examples).Where(c => c.Repository.StoragePath == path).FirstOrDefault();
        }

        public bool IsTrial {
            get {
                return App.Inst.IsTrial;
            }
        }
    }
}
