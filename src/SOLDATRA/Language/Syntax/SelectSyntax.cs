/*
 * Parses a SELECT into a query statement. The statement class depends on any enclosing data
 * statement on the parser stack and on the flags for quantified and expression subqueries. The new
 * statement stays pushed while TOP, the result list and the trailing clauses are read, and is
 * popped afterwards.
 */
using System.Linq;
using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.ParserStates;

namespace SOLDATRA.Language.Syntax
{
  internal class SelectSyntax : QuerySyntax, ISQLSyntax
  {
    object ISQLSyntax.Parse(ISQLParserContext reader)
    {
      return SelectSyntax.Parse(reader, false, false);
    }


    public static DataQueryStatement Parse(ISQLParserContext reader, bool isquantified = false, bool fromexpression = false)
    {
      DataQueryStatement ste;

      var parent = reader.StackElements.FirstOrDefault() as SOLDATRA.Language.Statements.Abstract.DataStatement;
      // Inside another data statement the subquery classes receive that parent. At top level a
      // plain SelectStatement is marked through setters instead.
      if (parent != null)
      {
        // When both flags are passed, isquantified takes precedence.
        if (isquantified)
        {
          ste = new QuantifiedSelectStatement(parent);
        }
        else if (fromexpression)
        {
          ste = new ExpressionSelectStatement(parent);
        }
        else
        {
          ste = new SelectStatement();
        }
      }
      else
      {
        ste = new SelectStatement();

        if(isquantified)
        {
          ste.SetQuantified();
        }
        else if(fromexpression)
        {
          ste.SetIsExpression();
        }
      }
      try
      {
        // Pushing the statement lets nested SELECTs parsed below find it as their parent. The
        // finally block pops it even when parsing throws.
        reader.Push(new StatementElement(), ste);
        if (reader.Match(typeof(TOP)))
        {
          reader.Read();
          // TOP accepts either a literal number or a bracketed expression, as in TOP 5 or TOP
          // (@n).
          if (reader.Match(typeof(Number)))
          {
            ste.RowCountLimit = ConstantSyntax.Parse(reader);
          }
          else if (reader.Read(typeof(BracketOpen)))
          {
            ste.RowCountLimit = reader.ParseExpression();
            reader.Read(typeof(BracketClose));
          }
          else throw new SOLDATRA.Exceptions.ParserSyntaxErrorException(reader.Location, "E4188-25: expected number or bracket after TOP.");
        }
        ste.Values = ParseQueryResultList(reader, true);
        ParseQueryClauses(reader, ste);
      }
      finally
      {
        reader.Pop();
      }
      return ste;

    }
  }
}
