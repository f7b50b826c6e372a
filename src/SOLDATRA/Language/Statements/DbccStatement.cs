/*
 * Emits a single Dbcc operation that carries the statement's integer code into the statement
 * context.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op.Statements;

namespace SOLDATRA.Language.Statements
{
  internal class DbccStatement : Statement
  {
    public int Code { get; set; }


    public override void Emit(StatementContext context)
    {
      context.Emit(new Dbcc(this.Code));
    }
  }
}
