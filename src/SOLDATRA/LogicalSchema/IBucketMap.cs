using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: IBucketMap.
	/// </summary>
	internal interface IBucketMap
	{
		Bucket TryGetReplacement(Bucket argument);
	}
}
