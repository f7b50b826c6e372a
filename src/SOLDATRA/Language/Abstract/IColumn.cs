using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: IColumn.
	/// </summary>
	public interface IColumn
	{
		string Name { get; }
		LogicalSchema.ITableDefinition Table { get; }
	}
}
