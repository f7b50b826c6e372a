using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Abstract
{
	/// <summary>
	/// Name resolution contract: ISQLColumnResolutionContext.
	/// </summary>
	public interface ISQLColumnResolutionContext : ISQLResolutionContext
	{
		IColumn GetColumn(object columnname);
	}
}
