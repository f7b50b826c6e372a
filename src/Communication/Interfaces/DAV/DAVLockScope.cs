namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// The scope of a DAV lock (RFC 4918 14.13); the lower-case names are the request's element
	/// names, which the request parser reads as they stand.
	/// </summary>
	public enum DAVLockScope
	{
		Exclusive,
		Shared,
		exclusive = Exclusive,
		shared = Shared,
	}
}
