using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLResolutionItem.
	/// </summary>
	public interface ISQLResolutionItem
	{
		object Validate(ISQLResolutionContext nc);
	}
}
