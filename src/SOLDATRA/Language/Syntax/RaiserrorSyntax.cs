/*
 * Parses RAISERROR(message, severity, state) into a statement: a quoted message, then two integer
 * arguments, each read from a number token.
 */
using System;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Statements.Flow;

namespace SOLDATRA.Language.Syntax
{
  internal class RaiserrorSyntax : ISQLSyntax
  {
    public object Parse(ISQLParserContext pc)
    {
      pc.ReadBracketOpen();
      string message = pc.ReadExpect<QuotedString>().Value;
      pc.ReadExpect<Comma>();
      int severity = ReadInt(pc);
      pc.ReadExpect<Comma>();
      int state = ReadInt(pc);
      pc.ReadBracketClose();
      return new RaiserrorStatement(message, severity, state);
    }

    private static int ReadInt(ISQLParserContext pc)
    {
      // A number token that int.TryParse rejects, such as one with a fraction or one beyond the
      // Int32 range, raises an argument error.
      if (!int.TryParse(pc.ReadExpect<Number>().Value, out var result))
      {
        throw new ArgumentException("E4801-09: RAISERROR expected integer argument.");
      }
      return result;
    }
  }
}
