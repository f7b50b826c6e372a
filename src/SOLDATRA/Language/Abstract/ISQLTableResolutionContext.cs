using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLTableResolutionContext.
	/// </summary>
	public interface ISQLTableResolutionContext : ISQLResolutionContext
	{
		ITableDefinition GetTable(object argument);
	}
}
