namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// A lock held on a DAV resource: its token (the state token a client quotes) and the
	/// file system's handle of the lock.
	/// </summary>
	public interface ILockToken
	{
		string Key { get; }

		object LockHandle { get; set; }
	}
}
