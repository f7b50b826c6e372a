namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// The type of a DAV lock (RFC 4918 14.15); write is the only one defined. The lower-case
	/// name is the request's element name, which the request parser reads as it stands.
	/// </summary>
	public enum DAVLockType
	{
		Write,
		write = Write,
	}
}
