using SOLDATRA.LogicalSchema;

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ISQLRewriteable.
	/// </summary>
	public interface ISQLRewriteable
	{
		string GetReparseableString();
	}
}
