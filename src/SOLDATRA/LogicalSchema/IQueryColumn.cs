using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IQueryColumn.
	/// </summary>
	public interface IQueryColumn : Language.Abstract.IColumn
	{
		ITableAlias Alias { get; }
		IColumnDefinition Definition { get; }
		string Name { get; }
		IDataType GetDataType();
		void GetReparseableString(IRewriteContext sb);
	}
}
