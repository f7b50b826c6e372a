using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IQualifiedName.
	/// </summary>
	public interface IQualifiedName
	{
		string SchemaName { get; }
		string TableName { get; }
	}
}
