using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLResolutionElement.
	/// </summary>
	public interface ISQLResolutionElement
	{
		void Validate(ISQLResolutionContext nc);
	}
}
