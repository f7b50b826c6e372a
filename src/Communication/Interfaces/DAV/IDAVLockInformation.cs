namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// What a file system tells of a lock it holds.
	/// </summary>
	public interface IDAVLockInformation
	{
		object Handle { get; }
	}
}
