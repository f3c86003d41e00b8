/*
 * View model for one stored circuit in a list. It exposes the title, the visibility of pin, delete
 * and share actions, a lazily built simulator and a thumbnail. Circuit builds a CirSim on first
 * access from the repository's current revision dump, or from a NoCircuitRepo when there is no
 * repository. LoadThumbnail prefers the cached JPEG and otherwise renders one from Circuit and
 * stores it. InvalidateThumbnail clears the file, the simulator and the bitmap, so the next
 * LoadThumbnail renders the current revision.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Circuit.Metro.ViewModels
{
    public class CircuitViewModel : ViewModel
    {
        IsolatedStorageRepository _repo;
        string _path;
        CirSim sim;
        System.Windows.Media.Imaging.BitmapSource _thumbnail;
        DateTime lastModifiedTime;

        public CircuitViewModel()
        {
            _path = "";
        }
        public CircuitViewModel(IsolatedStorageRepository repo)
        {
            _repo = repo;
            // Folder is read here once, so the path does not follow a later move of the
            // repository.
            _path = repo.Folder + "\\" + repo.AppId;
        }

        public string Path { get { return _path; } }
        public IsolatedStorageRepository Repository { get { return _repo; } }

        public string Title
        {
            get { return (_repo == null) ? "" : _repo.Name; }
            set 
            {
                // The repository trims the name and ignores blank values, so the stored title can
                // differ from the value set here.
                if (_repo != null && value != _repo.Name)
                {
                    _repo.Name = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }
        public void InvalidateTitle()
        {
            NotifyPropertyChanged("Title");
        }

        public Visibility PinVisibility
        {
            get { return App.Inst.IsTrial ? Visibility.Collapsed : Visibility.Visible; }
        }
        public Visibility DeleteVisibility
        {
            get { return (_repo == null || !_repo.CanDelete) ? Visibility.Collapsed : Visibility.Visible; }
        }
        public Visibility ShareVisibility
        {
            get { return (_repo == null || !_repo.CanShare) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public CirSim Circuit
        {
            get
            {
                // Built once and reused. ReadDump loads the current revision's dump and
                // Update(true) runs before the first return.
                if (sim == null)
                {
                    sim = new CirSim(_repo ?? (ICircuitRepository)new NoCircuitRepo());
                    sim.ReadDump(sim.Repository.CurrentRevisionDump, false);
                    sim.Update(true);
                }

                return sim;
            }
        }
        public void InvalidateThumbnail()
        {
            // Needs a repository: without one, Repository is null and this call throws.
            Repository.InvalidateThumbnail();
            sim = null;
            _thumbnail = null;
            NotifyPropertyChanged("Thumbnail");
        }

        WriteableBitmap GenerateThumbnail(int thumbSize)
        {
            return ImageExporter.CreateBitmap(this.Circuit, thumbSize, thumbSize);
        }

        /// <summary>
        /// Renders any circuit as a square JPEG at quality 100. Errors are logged and not thrown.
        /// </summary>
        public static void SaveThumbnail(CirSim cir, int thumbSize, string path)
        {
            try
            {
                var iso = IsolatedStorageFile.GetUserStoreForApplication();
                var bitmap = ImageExporter.CreateBitmap(cir, thumbSize, thumbSize);

                using (var fs = iso.OpenFile(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    bitmap.SaveJpeg(fs, thumbSize, thumbSize, 0, 100);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public BitmapSource Thumbnail
        {
            get { return _thumbnail; }
            set
            {
                if (value != _thumbnail)
                {
                    _thumbnail = value;
                    NotifyPropertyChanged("Thumbnail");
                }
            }
        }

        public void LoadThumbnail()
        {
            // Thumbnails are 173 pixels square, both when loaded and when generated.
            int thumbSize = 173;
            var iso = IsolatedStorageFile.GetUserStoreForApplication();
            if (_repo != null && iso.FileExists(Repository.ThumbnailPath))
            {
                try
                {
                    var result = new System.Windows.Media.Imaging.WriteableBitmap(thumbSize, thumbSize);
                    using (var fs = iso.OpenFile(Repository.ThumbnailPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        result.LoadJpeg(fs);
                    _thumbnail = result;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    _thumbnail = null;
                }
            }

            // Rendering happens only when no bitmap is held. An earlier thumbnail stays in use
            // until InvalidateThumbnail clears it.
            if (_thumbnail == null)
            {
                var bitmap = GenerateThumbnail(thumbSize);
                _thumbnail = bitmap;
                try
                {
                    // Without a repository, Repository.ThumbnailPath throws here, and the error is
                    // caught and logged while the rendered bitmap is kept.
                    using (var fs = iso.OpenFile(Repository.ThumbnailPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        bitmap.SaveJpeg(fs, thumbSize, thumbSize, 0, 100);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            NotifyPropertyChanged("Thumbnail");
        }

        public DateTime LastModifiedTime
        {
            get { return lastModifiedTime; }
            set
            {
                if (value != lastModifiedTime)
                {
                    lastModifiedTime = value;
                    NotifyPropertyChanged("LastModifiedTime");
                }
            }
        }
    }
}
