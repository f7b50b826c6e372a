using SOLDATRA.Language;

namespace SOLDATRA.Language.Statements.Abstract
{
	/// <summary>
	/// Logical schema contract: ISubQueryStatement.
	/// </summary>
	internal interface ISubQueryStatement
	{
		bool IsPartOfNestedIteration { get; }
		bool MakePartOfNestedIteration();
		void Emit(StatementContext context);
	}
}
