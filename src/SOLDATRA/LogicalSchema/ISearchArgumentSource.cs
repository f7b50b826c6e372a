using System.Collections.Generic;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ISearchArgumentSource.
	/// </summary>
	public interface ISearchArgumentSource
	{
		IEnumerable<ISearchArgument> QuerySearchArguments();
	}
}
