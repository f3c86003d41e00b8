/*
 * Keeps a circuit's linear edit history in its own isolated-storage directory. meta.txt holds the
 * app id, the name and the current revision index on three lines. revs.txt holds one log line per
 * revision, and each revision's dump sits in its own revN.cir file. The constructor loads an
 * existing directory, and Create makes a new one seeded with a first revision. Save appends a
 * revision or first cuts off the redo tail, while Undo and Redo only move the index, rewrite
 * meta.txt and return the dump now current, which each revision reads lazily from disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Circuit
{
    public class IsolatedStorageRepository : ICircuitRepository
    {
        public static string DefaultCircuitDump = "";
        public static string NewCircuitName = "New Circuit";

        /// <summary>
        /// One history entry. Its metadata round-trips through LogLine and the log-line
        /// constructor, and its dump is loaded from FilePath on first access.
        /// </summary>
        private class Revision : RevisionHistoryItem
        {
            /// <summary>
            /// Names the revision's dump file. Save gives each new revision the id of the last one
            /// in the list plus one, or 0 when the list is empty.
            /// </summary>
            public int Id;
            private IsolatedStorageRepository _repo;
            private string _circuitDump;

            public Revision(IsolatedStorageRepository repo)
            {
                if (repo == null)
                    throw new ArgumentNullException("repo");
                _repo = repo;
            }

            /// <summary>
            /// Splits a revs.txt line on '&amp;' and reads the id, title and time keys, ignoring
            /// any other part. A missing key keeps its default, and a non-numeric id makes
            /// int.Parse throw, which aborts the repository constructor.
            /// </summary>
            public Revision(IsolatedStorageRepository repo, string logLine) : this(repo)
            {
                var parts = logLine.Split('&');
                foreach (var part in parts)
                {
                    if (part.StartsWith("id="))
                        Id = int.Parse(part.Substring(3));
                    else if (part.StartsWith("title="))
                        Title = Uri.UnescapeDataString(part.Substring(6));
                    else if (part.StartsWith("time="))
                        Time = DateTime.Parse(part.Substring(5), CultureInfo.InvariantCulture);
                }
            }

            public string CircuitDump
            {
                get
                {
                    // The file is read on first access only. Any failure leaves the cache null, so
                    // the next access tries the file again, and until it succeeds the dump is
                    // null.
                    if (_circuitDump == null)
                    {
                        var store = IsolatedStorageFile.GetUserStoreForApplication();
                        try
                        {
                            using (var fs = store.OpenFile(FilePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (var reader = new StreamReader(fs, Encoding.UTF8))
                                _circuitDump = reader.ReadToEnd();
                        }
                        catch (Exception)
                        {
                            _circuitDump = null;
                        }
                    }

                    return _circuitDump;
                }

                set
                {
                    // Write-once: the value is taken only while nothing is cached. Save uses this
                    // to seed a new revision without touching the disk.
                    if (_circuitDump == null)
                        _circuitDump = value;
                }
            }

            public string FilePath
            {
                get
                {
                    // For example, Id 3 maps to rev3.cir inside the storage directory.
                    return Path.Combine(_repo._isolatedStorageDir, "rev" + Id + ".cir");
                }
            }

            public string LogLine
            {
                get
                {
                    // The title is escaped, so an '&' in it cannot split the line. The time uses
                    // the invariant "s" sortable format, which the parsing constructor reads back
                    // with DateTime.Parse.
                    return string.Format(
                        "id={0}&title={1}&time={2}",
                        Id,
                        Uri.EscapeDataString(Title),
                        Time.ToString("s", CultureInfo.InvariantCulture));
                }
            }
        }

        private string _isolatedStorageDir;
        /// <summary>
        /// -1 means there is no current revision. CurrentRevision returns null for any index
        /// outside the list.
        /// </summary>
        private int _currentRevisionIndex = -1;
        private List<Revision> _revisions = new List<Revision>();
        private string _name = "";

        public string StoragePath
        {
            get { return _isolatedStorageDir; }
        }
        public string AppId { get; set; }
        private Revision CurrentRevision
        {
            get
            {
                if (_currentRevisionIndex >= 0 && _currentRevisionIndex < _revisions.Count)
                    return _revisions[_currentRevisionIndex];
                else
                    return null;
            }
        }
        private Revision LastRevision
        {
            get
            {
                return _revisions.LastOrDefault();
            }
        }

        public string CurrentRevisionDump 
        {
            get
            {
                // Empty when no revision is current. It can be null when the current revision's
                // file cannot be read.
                return (CurrentRevision == null) ? "" : CurrentRevision.CircuitDump;
            }
        }

        private string MetaFilePath
        {
            get { return Path.Combine(_isolatedStorageDir, "meta.txt"); }
        }
        private string RevsFilePath
        {
            get { return Path.Combine(_isolatedStorageDir, "revs.txt"); }
        }
		public string ThumbnailPath
		{
			get{ return Path.Combine(_isolatedStorageDir, "thumbnail.jpg"); }
		}

        /// <summary>
        /// Loads an existing repository: it throws if meta.txt or revs.txt is missing. AppId first
        /// comes from the directory name and is then replaced by the first line of meta.txt.
        /// </summary>
        public IsolatedStorageRepository(string isolatedStorageDir)
        {
            _isolatedStorageDir = isolatedStorageDir;
            AppId = Path.GetFileNameWithoutExtension(isolatedStorageDir);

            var iso = IsolatedStorageFile.GetUserStoreForApplication();

            if (iso.FileExists(MetaFilePath))
            {
                using (var fs = iso.OpenFile(MetaFilePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    AppId = reader.ReadLine().Trim();
                    _name = reader.ReadLine().Trim();
                    // The third line of meta.txt must be an integer, or int.Parse throws.
                    _currentRevisionIndex = int.Parse(reader.ReadLine());
                }
            }
            else
                throw new Exception("meta.txt does not exist");

            _revisions = new List<Revision>();
            if (iso.FileExists(RevsFilePath))
            {
                using (var fs = iso.OpenFile(RevsFilePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    var line = reader.ReadLine();
                    while (line != null)
                    {
                        var trimmed = line.Trim();
                        // Blank lines in revs.txt are skipped, so they never become revisions.
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            var revision = new Revision(this, trimmed);
                            _revisions.Add(revision);
                        }
                        line = reader.ReadLine();
                    }
                }
            }
            else
                throw new Exception("revs.txt does not exist");
        }

        private IsolatedStorageRepository()
        { }

        /// <summary>
        /// Creates the directory if needed and writes meta.txt with index 0. Save then finds no
        /// current revision because the list is empty, so it always writes revision 0, titled with
        /// the circuit name, and appends its line to revs.txt.
        /// </summary>
        public static IsolatedStorageRepository Create(string isolatedStorageDir, string name, string dump)
        {
            string appId = Path.GetFileNameWithoutExtension(isolatedStorageDir);
            
            var iso = IsolatedStorageFile.GetUserStoreForApplication();
            if (!iso.DirectoryExists(isolatedStorageDir))
                iso.CreateDirectory(isolatedStorageDir);

            var result = new IsolatedStorageRepository()
            {
                _isolatedStorageDir = isolatedStorageDir,
                AppId = appId,
                _name = name,
                _currentRevisionIndex = 0,
            };

            result.SaveMeta();
            result.Save(name, "", dump);
            return result;
        }

        static void SaveMeta(string metaFilePath, string appId, string name, int currentRevisionIndex)
        {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            // FileMode.Create replaces any existing meta.txt with exactly three lines: app id,
            // name and index.
            using (var fs = store.OpenFile(metaFilePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(fs, Encoding.UTF8))
            {
                writer.WriteLine(appId);
                writer.WriteLine(name);
                writer.WriteLine(currentRevisionIndex);
            }
        }

        public void SaveMeta()
        {
            SaveMeta(MetaFilePath, this.AppId, this.Name, _currentRevisionIndex);
        }

        public void Save(string editTitle, string previousState, string currentState)
        {
            // A state identical to the current revision's dump adds nothing to the history and
            // writes nothing.
            if (CurrentRevision == null || CurrentRevision.CircuitDump != currentState)
            {
                var newRevision = new Revision(this);
                newRevision.Title = editTitle ?? "";
                newRevision.CircuitDump = currentState;
                // The id is taken before any redo tail is removed. With five revisions (ids 0 to
                // 4), the new id is 5 even if later ones are dropped.
                newRevision.Id = _revisions.LastOrDefault() != null ? _revisions.LastOrDefault().Id + 1 : 0;
                newRevision.Time = DateTime.UtcNow;

                var store = IsolatedStorageFile.GetUserStoreForApplication();
                using (var fs = store.OpenFile(newRevision.FilePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(fs, Encoding.UTF8))
                {
                    writer.Write(newRevision.CircuitDump);
                }

                // When the current revision is the last one, or there are none, one line is
                // appended to revs.txt. Otherwise the redo tail is discarded and revs.txt is
                // rewritten whole.
                if (_revisions.Count == 0 || _currentRevisionIndex == _revisions.Count-1)
                {
                    using (var fs = store.OpenFile(RevsFilePath, System.IO.FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(fs, Encoding.UTF8))
                    {
                        writer.WriteLine(newRevision.LogLine);
                    }

                    _revisions.Add(newRevision);
                    _currentRevisionIndex = _revisions.Count-1;
                }
                else
                {
                    // For example, with five revisions and index 2, this is RemoveRange(3, 2). It
                    // drops ids 3 and 4, the list becomes ids 0, 1, 2 and 5, and the index becomes
                    // 3. The rev3.cir and rev4.cir files stay on disk.
                    _revisions.RemoveRange(_currentRevisionIndex+1, _revisions.Count - (_currentRevisionIndex+1));
                    _revisions.Add(newRevision);

                    using (var fs = store.OpenFile(RevsFilePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(fs, Encoding.UTF8))
                    {
                        foreach (var revision in _revisions)
                        {
                            writer.WriteLine(revision.LogLine);
                        }
                    }

                    _currentRevisionIndex = _revisions.Count-1;
                }

                // Persists the moved index, so a reload resumes at the new revision.
                SaveMeta();
            }
        }

        public bool CanUndo
        {
            // Index 0 is the first revision and cannot be undone.
            get { return _currentRevisionIndex > 0; }
        }
        public bool CanRedo
        {
            get { return _currentRevisionIndex + 1 < _revisions.Count; }
        }
        public string Undo()
        {
            if (CanUndo)
            {
                _currentRevisionIndex--;
                SaveMeta();
            }
            // The current dump is returned even when nothing could be undone.
            return CurrentRevisionDump;
        }
        public string Redo()
        {
            if (CanRedo)
            {
                _currentRevisionIndex++;
                SaveMeta();
            }
            return CurrentRevisionDump;
        }

        /// <summary>
        /// The newest maxItems revisions, oldest first. Revisions up to the current index are
        /// marked active, and later ones form the redo tail. IsActive is set as each item is
        /// enumerated.
        /// </summary>
        public IEnumerable<RevisionHistoryItem> GetUndoHistory(int maxItems)
        {
            // For example, 10 revisions with maxItems 4 yield indices 6 to 9. IsActive is written
            // onto the shared revision objects themselves.
            for (int i = Math.Max(0, _revisions.Count - maxItems); i < _revisions.Count; i++)
            {
                var r = _revisions[i];
                r.IsActive = i <= _currentRevisionIndex;

                yield return r;
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                // Blank or whitespace names are ignored. Other values are trimmed before they are
                // stored and saved to meta.txt.
                if (_name != value && !string.IsNullOrWhiteSpace(value))
                {
                    _name = value.Trim();
                    SaveMeta();
                }
            }
        }

        public string Folder
        {
            // The folder is the parent of the storage directory, for example "Home" for
            // "Home\\abc".
            get { return Path.GetDirectoryName(_isolatedStorageDir); }
            set
            {
                if (value != Folder)
                {
                    // Only meta.txt, revs.txt and the listed revision files are copied. Every file
                    // in the old directory, thumbnail.jpg and unlisted .cir files included, is
                    // then deleted along with the directory.
                    var files = new List<string> { MetaFilePath, RevsFilePath };
                    foreach (var rev in _revisions)
                        files.Add(rev.FilePath);

                    var store = IsolatedStorageFile.GetUserStoreForApplication();
                    // The new directory is named after AppId, not after the old directory's name.
                    string destDir = Path.Combine(value, this.AppId);
                    store.CreateDirectory(destDir);

                    foreach (var file in files)
                        store.CopyFile(file, Path.Combine(destDir, Path.GetFileName(file)), true);

                    foreach (var file in store.GetFileNames(Path.Combine(_isolatedStorageDir, "*")))
                        store.DeleteFile(Path.Combine(_isolatedStorageDir, file));
                    store.DeleteDirectory(_isolatedStorageDir);

                    _isolatedStorageDir = destDir;
                }
            }
        }

        public void DeleteAllFiles()
        {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            // Files are deleted first because the directory itself is removed only afterwards.
            foreach (var file in store.GetFileNames(Path.Combine(_isolatedStorageDir, "*")))
                store.DeleteFile(Path.Combine(_isolatedStorageDir, file));
            store.DeleteDirectory(_isolatedStorageDir);
        }

        public IEnumerable<string> Folders
        {
            get
            {
                // A fixed list: only "Home" and "Examples" are ever returned.
                yield return "Home";
                yield return "Examples";
            }
        }

        public bool CanShare
        {
            // Circuits in "Examples" cannot be shared. The setter discards any value.
            get { return Folder != "Examples"; }
            set { }
        }
        public bool CanDelete
        {
            // CanDelete and CanRestore both compare Folder with "Trash", so exactly one of them is
            // true.
            get { return Folder != "Trash"; }
        }
        public bool CanRestore
        {
            get { return Folder == "Trash"; }
        }

        public void InvalidateThumbnail()
        {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            // Removing the cached image makes CircuitViewModel.LoadThumbnail render and save a
            // fresh one when it is next called with no thumbnail in memory.
            if (store.FileExists(ThumbnailPath))
                store.DeleteFile(ThumbnailPath);
        }
    }
}
