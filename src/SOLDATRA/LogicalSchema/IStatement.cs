using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IStatement.
	/// </summary>
	public interface IStatement : ISQLRewriteElement
	{
		int ID { get; }
		int StackIndexStart { get; set; }
	}
}
