using System.Collections.Generic;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ISchema.
	/// </summary>
	public interface ISchema : ISQLCatalogElement, ISQLContainer, ISQLResolutionElement
	{
		int ID { get; }
		string Name { get; }
		IEnumerable<ITableDefinition> Tables { get; }
		IEnumerable<IProcedure> Procedures { get; }
	}
}
