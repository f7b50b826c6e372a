namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// The type of a DAV lock (RFC 4918 14.15); write is the only one defined.
	/// </summary>
	public enum DAVLockType
	{
		Write,
	}
}
