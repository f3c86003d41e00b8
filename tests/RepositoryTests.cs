/*
 * Exercises an isolated-storage repository across folder changes and reopening from its storage
 * path, an in-memory undo repository (including a copy made from another repository), and
 * NoCircuitRepo. It also checks Folder.CanAddTo and the number parsing of StringTokenizer.
 */
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using Circuit;
using Xunit;

namespace Circuit.Tests
{
	public class RepositoryTests
	{
		[Fact]
		public void IsolatedStorageKeepsHistoryAcrossFoldersAndReopening ()
		{
			var id = Uuid.NewUuid ();
			var dir = System.IO.Path.Combine ("Home", id);
			var repo = IsolatedStorageRepository.Create (dir, "Divider", "a");
			// Going by the values passed, Save takes a title, the dump before and the dump after.
			// Create's last argument is the starting dump, so two Undos step back to b and then to
			// a.
			repo.Save ("b", "a", "b");
			repo.Save ("c", "b", "c");
			Assert.Equal ("b", repo.Undo ());
			Assert.Equal ("a", repo.Undo ());
			Assert.False (repo.CanUndo);
			Assert.Equal ("b", repo.Redo ());
			// Saving after a Redo drops c, which was ahead, so nothing is left to redo.
			repo.Save ("d", "b", "d");
			Assert.False (repo.CanRedo);
			Assert.Equal ("b", repo.Undo ());

			repo.Name = "  Bridge ";
			repo.Folder = "Examples";
			Assert.False (repo.CanShare);
			repo.Folder = Folder.Trash;
			Assert.True (repo.CanRestore);

			// A new instance built from the storage path must see the trimmed name, the current
			// dump and the same history, with d still ahead to redo.
			var reopened = new IsolatedStorageRepository (repo.StoragePath);
			Assert.Equal (id, reopened.AppId);
			Assert.Equal ("Bridge", reopened.Name);
			Assert.Equal ("b", reopened.CurrentRevisionDump);
			Assert.Equal (new[] { "Divider", "b", "d" }, reopened.GetUndoHistory (10).Select (r => r.Title));
			Assert.Equal ("d", reopened.Redo ());

			reopened.DeleteAllFiles ();
			Assert.False (IsolatedStorageFile.GetUserStoreForApplication ().DirectoryExists (repo.StoragePath));
		}

		[Fact]
		public void MemoryUndoRepositoryDropsRedoTailAndCopiesAnother ()
		{
			var repo = new MemoryUndoRepository ();
			Assert.Contains (FolderService.CloudTag, repo.Folders);
			repo.Save ("one", "", "1");
			repo.Save ("same", "1", "1");
			repo.Save ("two", "1", "2");
			repo.Save ("three", "2", "3");
			Assert.Equal ("2", repo.Undo ());
			repo.Save ("four", "2", "4");
			Assert.False (repo.CanRedo);
			// Undo returns the dump of the revision it steps back to. After four replaces three,
			// the third Undo still yields 1 and the Redo yields 2. Only four lies past the current
			// revision, so it is the one inactive history entry.
			Assert.Equal (new[] { "2", "1", "1", "2" }, new[] { repo.Undo (), repo.Undo (), repo.Undo (), repo.Redo () });
			Assert.Equal (new[] { "four" }, repo.GetUndoHistory (10).Where (h => !h.IsActive).Select (h => h.Title));

			var orig = new NoCircuitRepo { Name = "n", Folder = "Home" };
			orig.Save ("x", "", "dump");
			// The copy takes over the id, folder, folder list and current dump, but none of the
			// undo steps.
			var copy = new MemoryUndoRepository (orig);
			Assert.Equal (orig.AppId, copy.AppId);
			Assert.Equal ("Home", copy.Folder);
			Assert.Equal (orig.Folders, copy.Folders);
			Assert.Equal ("dump", copy.CurrentRevisionDump);
			Assert.False (copy.CanUndo);
		}

		[Fact]
		public void NoCircuitRepoKeepsOnlyTheLastState ()
		{
			var repo = new NoCircuitRepo ();
			// Only the latest dump is kept, so one Undo returns it and leaves nothing to undo or
			// list.
			repo.Save ("a", "", "1");
			repo.Save ("b", "1", "2");
			Assert.Equal ("2", repo.Undo ());
			Assert.False (repo.CanUndo);
			Assert.Empty (repo.GetUndoHistory (5));
		}

		[Fact]
		public void FoldersRefuseTrashAndExamplesInAnyCase ()
		{
			Assert.True (Folder.CanAddTo ("Home"));
			Assert.False (Folder.CanAddTo ("trash"));
			Assert.False (Folder.CanAddTo ("EXAMPLES"));
		}

		[Fact]
		public void TokenizerReadsNumbersWithDefaultsAndCulture ()
		{
			// 1,000.5 is read with its group separator. The x token cannot be parsed, so
			// NextDouble returns the default 7 and still moves past it, as the next read gives
			// 300. Past the end, NextInt returns its default.
			var st = new StringTokenizer ("  12 1,000.5 x 3e2 ");
			Assert.Equal (12, st.NextInt (0));
			Assert.Equal (1000.5, st.NextDouble (0));
			Assert.Equal (7, st.NextDouble (7));
			Assert.Equal (300, st.nextDouble ());
			Assert.False (st.hasMoreTokens ());
			Assert.Equal (5, st.NextInt (5));

			// Under the German culture, the comma is the decimal separator.
			var de = new StringTokenizer ("2,5", new CultureInfo ("de-DE"));
			Assert.Equal (2.5, de.NextDouble (0));
		}
	}
}
