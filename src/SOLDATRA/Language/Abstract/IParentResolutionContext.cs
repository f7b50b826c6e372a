using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: IParentResolutionContext.
	/// </summary>
	public interface IParentResolutionContext : ISQLColumnResolutionContext, ISQLAliasResolutionContext
	{
	}
}
