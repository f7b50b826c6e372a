using SOLDATRA.LogicalSchema;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IVariable.
	/// </summary>
	public interface IVariable
	{
		string Name { get; }
		IDataType DataType { get; }
		bool IsTemporary { get; set; }
		int StackIndex { get; set; }
	}
}
