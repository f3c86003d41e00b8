namespace Circuit
{
	/// <summary>
	/// Names of folders that live outside the local storage.
	/// </summary>
	public static class FolderService
	{
		public const string CloudTag = "Cloud";
	}
}
