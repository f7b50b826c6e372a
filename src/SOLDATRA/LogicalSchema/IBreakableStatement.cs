using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IBreakableStatement.
	/// </summary>
	internal interface IBreakableStatement
	{
		Op.Label Exit { get; }
	}
}
