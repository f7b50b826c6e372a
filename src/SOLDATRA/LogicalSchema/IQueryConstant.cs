using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IQueryConstant.
	/// </summary>
	public interface IQueryConstant
	{
	}
}
