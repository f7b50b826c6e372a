/*
 * Reuses the procedure syntax and sets Replace on each procedure it creates.
 */
using SOLDATRA.Language.Procedures;

namespace SOLDATRA.Language.Syntax
{
	internal class AlterProcedureSyntax : ProcedureSyntax
	{
		protected override void OnProcedureCreated(Procedure procedure)
		{
			procedure.Replace = true;
		}
	}
}
