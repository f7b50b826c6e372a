using System.Collections.Generic;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IBucketContainer.
	/// </summary>
	internal interface IBucketContainer
	{
		System.Collections.Generic.IEnumerable<Language.Bucket> GetDescendants();
	}
}
