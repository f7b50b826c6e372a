/*
 * Parses WHILE into a loop that holds a condition and a single following statement as its body.
 * The WHILE token is read first.
 */
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Statements.Flow;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  internal class WhileSyntax : ISQLSyntax
  {
    public object Parse(ISQLParserContext reader)
    {
      reader.Read(typeof(WHILE));
      WhileStatement ws = new WhileStatement();
      ws.Condition = reader.ParseCondition();
      ws.InnerStatement = reader.ParseStatement();
      return ws;
    }
  }
}
