using System;
using System.Collections.Generic;
using System.Linq;


namespace Circuit {
	/// <summary>
	/// A circuit repository is used to store all information about a circuit
	/// for the purposes of saving and undo. The circuit in the repo has information about
	/// the name, folder, etc...
	/// </summary>
	public interface ICircuitRepository {

		/// <summary>
		/// Unique identifier for this circuit.
		/// </summary>
		string AppId { get; }

		/// <summary>
		/// Repos maintain their own title, so this can always be committed ("" for new circuits).
		/// </summary>
		string Name { get; set; }

		/// <summary>
		/// Repos maintain their own Folder, so this can always be committed ("" for new circuits).
		/// </summary>
		string Folder { get; set; }

		/// <summary>
		/// List of folders that the repo can store this circuit in.
		/// </summary>
		IEnumerable<string> Folders { get; }

		/// <summary>
		/// Dump of the circuit to store this version.
		/// </summary>
		string CurrentRevisionDump { get; }

		/// <summary>
		/// This stores the circuit in a persistent state.
		/// </summary>
		void Save (string editTitle, string previousState, string currentState);

		/// <summary>
		/// Gets whether or not the repository supports sharing revisions. If true
		/// the circuit can be shared to both Metro and Pro applications.
		/// </summary>
		bool CanShare { get; set; }

		/// <summary>
		/// Perform one undo, revert to the previous circuit version.
		/// </summary>
		/// <returns>The dump of the reverted circuit.</returns>
		string Undo ();

		/// <summary>
		/// Perform one redo, revert to the next circuit version.
		/// </summary>
		/// <returns>The dump of the forwarded circuit.</returns>
		string Redo ();

		bool CanUndo { get; }

		bool CanRedo { get; }

		/// <summary>
		/// Get information about the revisions
		/// </summary>
		IEnumerable<RevisionHistoryItem> GetUndoHistory (int maxItems);
	}

	public class RevisionHistoryItem
	{
		/// <summary>
		/// Friendly title.
		/// </summary>
		public string Title { get; set; }
		/// <summary>
		/// Time of the revision.
		/// </summary>
		public DateTime Time { get; set; }
		/// <summary>
		/// True for the revisions up to the current one, false for the redo tail.
		/// </summary>
		public bool IsActive { get; set; }
		/// <summary>
		/// The repository mediates its VM behavior through the tag.
		/// Metro uses non-null tag to mean that the QMs should display this revision.
		/// </summary>
		public object Tag { get; set; }
	}

	/// <summary>
	/// Keeps only the last saved state with no history, so undo and redo return that same state.
	/// </summary>
	public class NoCircuitRepo : ICircuitRepository {

		string _lastState = "";

		string[] _folders = new string[] {
			"Home",
			Circuit.Folder.Trash
		};

		public NoCircuitRepo ()
		{
			AppId = "";
			Name = "";
			Folder = "";
		}

		#region ICircuitRepository implementation

		public string AppId { get; set; }

		public string Name { get; set; }

		public string Folder { get; set; }

		public IEnumerable<string> Folders {
			get {
				return _folders;
			}
		}

		public string CurrentRevisionDump {
			get {
				return _lastState;
			}
		}

		public virtual void Save (string editTitle, string previousState, string currentState)
		{
			_lastState = currentState;
		}

		public bool CanShare { get; set; }

		public string Undo ()
		{
			return _lastState;
		}

		public string Redo ()
		{
			return _lastState;
		}

		public bool CanUndo {
			get {
				return false;
			}
		}

		public bool CanRedo {
			get {
				return false;
			}
		}

		public IEnumerable<RevisionHistoryItem> GetUndoHistory (int maxItems)
		{
			return Enumerable.Empty<RevisionHistoryItem> ();
		}

		#endregion
	}

	/// <summary>
	/// A generic implementation of a repository that stores all revisions to memory.
	/// This is inherited by platform-specific implementations.
	/// </summary>
	public class MemoryUndoRepository : ICircuitRepository {

		string _name;
		string _folder;

		/// <summary>
		/// Adds the stored dump to the public history fields; GetUndoHistory hands out these same
		/// objects.
		/// </summary>
		class Item : RevisionHistoryItem {
			public string State { get; set; }
		}

		List<Item> _history;
		/// <summary>
		/// Index of the revision now shown; -1 only until the first Save. Entries after it are
		/// redos.
		/// </summary>
		int _currentItemIndex;
		int LatestItemIndex {
			get { return _history.Count - 1; }
		}

		protected List<string> _folders;

		public MemoryUndoRepository ()
		{
			_name = "";
			_folder = Circuit.Folder.Examples;
			_history = new List<Item> ();
			_currentItemIndex = -1;
			_folders = new List<string> {
				Circuit.Folder.Examples,
				FolderService.CloudTag,
				Circuit.Folder.Trash
			};
			AppId = Uuid.NewUuid ();
		}

		/// <summary>
		/// Copies id, name, folder and orig's folder list, which replaces the default one, then
		/// seeds history with orig's current dump.
		/// </summary>
		public MemoryUndoRepository (ICircuitRepository orig)
		{
			_name = "";
			_folder = Circuit.Folder.Examples;
			_history = new List<Item> ();
			_currentItemIndex = -1;
			_folders = new List<string> { 
				Circuit.Folder.Examples, 
				Circuit.Folder.Trash
			};
			
			AppId = orig.AppId;
			Name = orig.Name;
			Folder = orig.Folder;
			_folders.Clear ();
			_folders.AddRange (orig.Folders);

			var lastState = orig.CurrentRevisionDump;
			// Appending "\r\n$$" makes previousState differ from lastState, so Save never skips
			// this seed revision, even for an empty dump.
			Save ("Initial Circuit", lastState + "\r\n$$", lastState);
		}

		/// <summary>
		/// Needs at least one saved revision; with an empty history the index is -1 and this
		/// throws.
		/// </summary>
		public string CurrentRevisionDump {
			get {
				return _history [_currentItemIndex].State;
			}
		}

		public void Save (string editTitle, string previousState, string currentState)
		{
			// An unchanged state adds no revision, so undo never steps onto a duplicate.
			if (previousState == currentState) {
				return;
			}

			var item = new Item {
				State = currentState,
				Title = editTitle,
				Time = DateTime.UtcNow,
				IsActive = true,
			};

			//
			// Remove redos
			//
			if (_currentItemIndex >= 0 && _currentItemIndex != LatestItemIndex) {
				// Saving after an undo drops the redo branch: with 5 items and current index 2,
				// indices 3 and 4 are removed.
				_history.RemoveRange (_currentItemIndex + 1, _history.Count - (_currentItemIndex + 1));
			}

			_history.Add (item);
			_currentItemIndex = LatestItemIndex;

			// Subclasses persist here, after the new item is current; revIndex is always the last
			// index.
			PerformSave (_currentItemIndex, currentState);
		}

		protected virtual void PerformSave (int revIndex, string state)
		{
		}

		public bool CanShare { get; set; }

		public string Undo ()
		{
			// Stops at the first revision rather than going below 0; the oldest state is returned
			// again.
			if (_currentItemIndex > 0) {
				_currentItemIndex--;
			}
			return _history [_currentItemIndex].State;
		}

		public string Redo ()
		{
			// At the newest revision this returns the current state unchanged.
			if (_currentItemIndex < LatestItemIndex) {
				_currentItemIndex++;
			}
			return _history [_currentItemIndex].State;
		}

		public IEnumerable<RevisionHistoryItem> GetUndoHistory (int maxItems)
		{
			// Lazy: reads _history when enumerated, newest first, at most maxItems. Revisions up to
			// the current one are active, and later ones form the redo tail.
			return _history.Select<Item, RevisionHistoryItem> ((h, i) => { h.IsActive = i <= _currentItemIndex; return h; }).OrderByDescending (h => h.Time).Take (maxItems);
		}

		public bool CanUndo {
			get {
				return _currentItemIndex > 0;
			}
		}

		public bool CanRedo {
			get {
				return _currentItemIndex < LatestItemIndex;
			}
		}

		public string AppId {
			get;
			protected set;
		}

		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		public string Folder {
			get { return _folder; }
			set { _folder = value; }
		}

		public IEnumerable<string> Folders {
			get { return _folders; }
		}
	}
}
