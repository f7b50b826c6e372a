using SOLDATRA.Language.Statements.Transactions;

namespace SOLDATRA.Language.Syntax
{
  class CommitTransactionSyntax : ISQLSyntax
  {
    /// <summary>
    /// COMMIT consumes no tokens; commit: true tells the shared statement apart from a rollback.
    /// </summary>
    public object Parse( ISQLParserContext pc )
    {
      return new CompleteTransactionStatement( commit: true );
    }
  }
}
