/*
 * Produces a transaction-complete statement with the success flag set to false, reading no tokens
 * itself.
 */
using SOLDATRA.Language.Statements.Transactions;

namespace SOLDATRA.Language.Syntax
{
  internal class RollbackTransactionSyntax : ISQLSyntax
  {
    public object Parse(ISQLParserContext pc)
    {
      return new CompleteTransactionStatement(false);
    }
  }
}
