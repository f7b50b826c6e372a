using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ITableRecordField.
	/// </summary>
	public interface ITableRecordField
	{
		string Name { get; }
		int FieldIndex { get; }
		int Offset { get; }
		int Length { get; }
		IColumnDefinition Column { get; }
	}
}
