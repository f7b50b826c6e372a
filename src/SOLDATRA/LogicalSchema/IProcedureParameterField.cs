using SOLDATRA.LogicalSchema;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IProcedureParameterField.
	/// </summary>
	public interface IProcedureParameterField
	{
		IParameter Parameter { get; }
		IDataType DataType { get; }
	}
}
