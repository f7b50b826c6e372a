/*
 * Represents both COMMIT and ROLLBACK. One flag picks the keyword written on rewrite and is passed
 * unchanged to the transaction-complete operation.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op.Statements;
using SOLDATRA.Extensions;

namespace SOLDATRA.Language.Statements.Transactions
{
  internal class CompleteTransactionStatement : Statement
  {
    public bool Successful { get; }

    /// <summary>
    /// true means commit and false means rollback; RollbackTransactionSyntax constructs this
    /// statement with false.
    /// </summary>
    public CompleteTransactionStatement(bool commit)
    {
      this.Successful = commit;
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      sb.Write(this.Successful ? "COMMIT" : "ROLLBACK");
      sb.Write(" TRANSACTION");
    }

    public override void Emit(StatementContext context)
    {
      context.Emit(new TransactionComplete(this.Successful));
    }
  }
}
