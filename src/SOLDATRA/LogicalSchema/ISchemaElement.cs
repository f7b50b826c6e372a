using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ISchemaElement.
	/// </summary>
	public interface ISchemaElement
	{
		int ID { get; }
		ISchema Schema { get; }
		void AddToSchema(ISchema schema, int id);
	}
}
