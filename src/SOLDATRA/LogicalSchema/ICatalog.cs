using System.Collections.Generic;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ICatalog.
	/// </summary>
	public interface ICatalog : ISQLContainer, ISQLTableResolutionContext
	{
		IEnumerable<ISchema> Schemas { get; }
		IEnumerable<ITableDefinition> Tables { get; }
		IEnumerable<IProcedure> Procedures { get; }
		ITableDefinition GetTable(object argument);
		void Validate(ISQLResolutionContext nc);
	}
}
