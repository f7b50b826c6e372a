using SOLDATRA.Language;

namespace SOLDATRA.Language
{
	/// <summary>
	/// Parser contract: IGenerateCode.
	/// </summary>
	internal interface IGenerateCode
	{
		void Emit(StatementContext context);
	}
}
