using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ILockRequest.
	/// </summary>
	public interface ILockRequest
	{
		PhysicalSchema.LOCK_TYPE LockType { get; }
		PhysicalSchema.LOCK_MODE LockMode { get; }
		int SchemaID { get; }
		int TableID { get; }
	}
}
