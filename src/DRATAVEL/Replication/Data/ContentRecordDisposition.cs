namespace DRATAVEL.Replication.Data
{
	/// <summary>
	/// Flags on a replicated content record.
	/// </summary>
	[System.Flags]
	public enum ContentRecordDisposition
	{
		StoredInCatalog = 1,
		ContenNotAvailable = 2,
	}
}
