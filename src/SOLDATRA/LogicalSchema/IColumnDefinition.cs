using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IColumnDefinition.
	/// </summary>
	public interface IColumnDefinition : IColumn
	{
		string Name { get; }
		IDataType DataType { get; }
		ITableDefinition Table { get; }
		int ColumnId { get; }
		bool IsNullable { get; }
		bool IsIdentity { get; }
	}
}
