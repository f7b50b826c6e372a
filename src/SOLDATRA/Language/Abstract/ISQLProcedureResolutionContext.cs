using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLProcedureResolutionContext.
	/// </summary>
	public interface ISQLProcedureResolutionContext : ISQLTableResolutionContext
	{
		IProcedure GetProcedure(string procname);
	}
}
