namespace DRATAVEL.Data
{
	/// <summary>
	/// State of a backup of the storage.
	/// </summary>
	public enum BackupDisposition
	{
		Unknown = 0,
		Active = 1,
		Failed = 2,
	}
}
