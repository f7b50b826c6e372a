using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLSchemaResolutionContext.
	/// </summary>
	public interface ISQLSchemaResolutionContext : ISQLResolutionContext
	{
		LogicalSchema.ISchema GetSchema(string schemaname);
	}
}
