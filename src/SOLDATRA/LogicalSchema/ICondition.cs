using System.Collections.Generic;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ICondition.
	/// </summary>
	public interface ICondition : ISQLRewriteElement
	{
		IEnumerable<ISearchArgument> QuerySearchArguments();
		void AddCondition(ICondition condition);
	}
}
