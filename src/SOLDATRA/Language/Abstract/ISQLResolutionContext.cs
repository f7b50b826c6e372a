using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLResolutionContext.
	/// </summary>
	public interface ISQLResolutionContext
	{
	}
}
