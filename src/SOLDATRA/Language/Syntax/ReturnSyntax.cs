/*
 * Builds a return statement from the next expression the parser context reads.
 */
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Statements.Flow;

namespace SOLDATRA.Language.Syntax
{
  internal class ReturnSyntax : ISQLSyntax
  {
    public object Parse(ISQLParserContext pc)
    {
      return new ReturnStatement(pc.ParseExpression());
    }
  }
}
