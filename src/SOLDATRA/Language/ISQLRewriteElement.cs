using SOLDATRA.Language;

namespace SOLDATRA.Language
{
	/// <summary>
	/// Parser contract: ISQLRewriteElement.
	/// </summary>
	public interface ISQLRewriteElement
	{
		void GetReparseableString(IRewriteContext sb);
	}
}
