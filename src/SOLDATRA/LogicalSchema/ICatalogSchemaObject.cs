namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// A schema object that a CREATE statement defines (a table or a procedure); an ad-hoc query
	/// wraps it in a schema modification statement.
	/// </summary>
	public interface ICatalogSchemaObject
	{
	}
}
