namespace DRATAVEL.Data
{
	/// <summary>
	/// Outcome of one attach operation, as the database reports it.
	/// </summary>
	public enum AttachDisposition
	{
		NotFound = 0,
		Inserted = 1,
		Updated = 2,
		Deleted = 3,
		Failed = 4,
	}
}
