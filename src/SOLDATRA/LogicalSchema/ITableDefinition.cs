using System.Collections.Generic;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ITableDefinition.
	/// </summary>
	public interface ITableDefinition : ICatalogObject, ICatalogSchemaObject, ISQLContainer
	{
		string Name { get; }
		int ID { get; }
		ISchema Schema { get; }
		string QualifiedName { get; }
		IEnumerable<IColumnDefinition> Columns { get; }
		IConstraint PrimaryKey { get; }
		IEnumerable<IConstraint> Indexes { get; }
		bool HasIdentity { get; }
		bool HasImageData { get; }
		int IdentityColumnID { get; }
		IColumnDefinition GetColumn(object argument);
		IEnumerable<IColumnDefinition> GetColumns(IEnumerable<object> names);
	}
}
