/*
 * Returns a new BreakStatement without reading any further tokens.
 */
using SOLDATRA.Language.Statements.Flow;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Syntax
{
	internal class BreakSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext pc) => new BreakStatement();
	}
}
