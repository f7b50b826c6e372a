namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Lock modes of the native library; both spellings are in use.
	/// </summary>
	public enum LOCK_MODE
	{
		LockShared = 1,
		LockExclusive = 2,
		LOCK_SHARED = LockShared,
		LOCK_EX = LockExclusive,
	}
}
