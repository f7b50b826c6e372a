/*
 * Maps BEGIN TRANSACTION to one transaction-begin operation and writes the same two keywords back
 * on rewrite.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op.Statements;
using SOLDATRA.Extensions;

namespace SOLDATRA.Language.Statements.Transactions
{
  internal class BeginTransactionStatement : Statement
  {
    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Write("BEGIN TRANSACTION");
    }

    public override void Emit(StatementContext context)
    {
      context.Emit(new TransactionBegin());
    }
  }
}
