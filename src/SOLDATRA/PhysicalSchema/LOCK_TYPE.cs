namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// Objects a lock request names.
	/// </summary>
	public enum LOCK_TYPE
	{
		LockDatabase = 1,
		LockSchema = 2,
		LockTable = 3,
		LockProcedure = 4,
	}
}
