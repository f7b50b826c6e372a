using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLContainer.
	/// </summary>
	public interface ISQLContainer
	{
		void AddObject(object argument);
	}
}
