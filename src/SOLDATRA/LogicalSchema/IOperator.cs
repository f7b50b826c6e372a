using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IOperator.
	/// </summary>
	public interface IOperator
	{
		OperatorIdentifier GetIdentifier();
		string GetReparseableString();
		IOperator Flip();
	}
}
