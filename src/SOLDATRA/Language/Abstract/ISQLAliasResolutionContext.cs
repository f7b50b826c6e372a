using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLAliasResolutionContext.
	/// </summary>
	public interface ISQLAliasResolutionContext : ISQLResolutionContext
	{
		ITableAlias GetAlias(object argument);
	}
}
