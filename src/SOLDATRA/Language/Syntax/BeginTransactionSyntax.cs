/*
 * Returns a fresh BeginTransactionStatement without reading any further tokens from the parser
 * context.
 */
using SOLDATRA.Language.Statements.Transactions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Syntax
{
	internal class BeginTransactionSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext pc) => new BeginTransactionStatement();
	}
}
