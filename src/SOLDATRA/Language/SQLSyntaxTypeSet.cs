/*
 * Lists every statement syntax that SQLSyntaxDictionary registers, so a statement whose type is
 * absent here cannot be recognized by its keywords.
 */
using SOLDATRA.Language.Syntax;
using System;
using System.Collections.Generic;

namespace SOLDATRA.Language
{
	internal class SQLSyntaxTypeSet
	{
		/// <summary>
		/// Yields lazily, producing a fresh sequence on each call, in the order passed to AddTypes.
		/// SQLParserCore creates a chosen type with Activator.CreateInstance and casts it to
		/// ISQLSyntax, so each listed type needs a public parameterless constructor and must
		/// implement that interface.
		/// </summary>
		public IEnumerable<Type> GetTypes()
		{
			yield return typeof(BreakSyntax);
			yield return typeof(CreateSchemaSyntax);
			yield return typeof(CreateTableSyntax);
			yield return typeof(CreateProcedureSyntax);
			yield return typeof(AlterProcedureSyntax);
			yield return typeof(AlterTableSyntax);
			yield return typeof(BeginSyntax);
			yield return typeof(DropTableSyntax);
			yield return typeof(InsertSyntax);
			yield return typeof(UpdateSyntax);
			yield return typeof(SelectSyntax);
			yield return typeof(DeleteSyntax);
			yield return typeof(ExecuteSyntax);
			yield return typeof(DeclareSyntax);
			yield return typeof(ReturnSyntax);
			yield return typeof(SetSyntax);
			yield return typeof(IfSyntax);
			yield return typeof(WhileSyntax);
			yield return typeof(PrintSyntax);
			yield return typeof(BeginTransactionSyntax);
			yield return typeof(CommitTransactionSyntax);
			yield return typeof(RollbackTransactionSyntax);
			yield return typeof(CreateDatabaseSyntax);
			yield return typeof(DumpTableSyntax);
			yield return typeof(GotoSyntax);
			yield return typeof(RaiserrorSyntax);
			yield return typeof(DbccSyntax);
			yield return typeof(Vmsd0ProcedureSyntax);
			yield return typeof(Vmls1LockSelectSyntax);
		}
	}
}
