namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// The scope of a DAV lock (RFC 4918 14.13).
	/// </summary>
	public enum DAVLockScope
	{
		Exclusive,
		Shared,
	}
}
