/*
 * Names the reserved Trash and Examples folders and decides whether a folder may receive circuits.
 */
using System;

namespace Circuit
{
	public class Folder
	{
		public const string Trash = "Trash";
		public const string Examples = "Examples";

		public static bool CanAddTo (string folder) {
			// Comparison ignores case, so "trash" is refused too; a null folder throws here.
			var folderL = folder.ToLowerInvariant ();
			return folderL != Trash.ToLowerInvariant () && folderL != Examples.ToLowerInvariant ();
		}
	}
}
