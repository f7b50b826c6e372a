using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IRecordLayout.
	/// </summary>
	public interface IRecordLayout
	{
		int ID { get; set; }
		IRecordField[] Fields { get; }
		int FieldCount { get; }
		string ToDebugString();
	}
}
