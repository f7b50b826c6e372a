namespace DRATAVEL.Data
{
	/// <summary>
	/// Event reported to the database on a stored content stream.
	/// </summary>
	public enum ContentEventCode
	{
		LocalCacheInserted = 0,
		Delete = 1,
	}
}
