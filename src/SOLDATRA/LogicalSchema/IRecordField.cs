using SOLDATRA.LogicalSchema;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IRecordField.
	/// </summary>
	public interface IRecordField
	{
		string Name { get; }
		int Length { get; }
		int FieldIndex { get; }
		IDataType DataType { get; }
	}
}
