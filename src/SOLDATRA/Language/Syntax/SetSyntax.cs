/*
 * Parses the forms of SET by looking at the current token. Transaction settings and other
 * identifier-led settings are skipped and yield a SpecificStatement. SET OPTION becomes an option
 * statement. Anything else is parsed as one variable assignment.
 */
using System;
using System.Collections.Generic;
using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Variables;
using SOLDATRA.Language.Statements.Diagnostics;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Statements.Options;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.ParserStates;

namespace SOLDATRA.Language.Syntax
{
  internal class SetSyntax : ISQLSyntax
  {
    /// <summary>
    /// These are the words that may follow SET TRANSACTION. The set uses the default string
    /// comparer, so matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> _isolationkeywords = new HashSet<string>(new string[] { "isolation", "level", "serializable", "read", "committed", "uncommitted" });

    public object Parse(ISQLParserContext reader)
    {
      SetStatement set = new SetStatement();
      VariableReference variable;
      Bucket value;

      if (reader.Current is TRANSACTION)
      {
        // Each pass reads one token and continues while the new current token is one of these
        // words. For example, set transaction isolation level read committed is consumed up to the
        // first other token.
        while (true)
        {
          reader.Read();
          if (reader.Current is Identifier t && _isolationkeywords.Contains(t.Value))
          {
            continue;
          }
          break;
        }
        return new SpecificStatement();
      }
      else if (reader.Current is OPTION)
      {
        reader.Read();
        string name;
        if (reader.Current is Identifier ident)
        {
          name = ident.Value;
        }
        else throw new ArgumentException("E3075-10: SOLDATRA option name [" + reader.Current + "] token not accepted.");
        reader.Read();
        // The option value is the text of whatever token follows the name, of any kind, and both
        // tokens are consumed.
        string optionValue = reader.Current.Value;
        reader.Read();
        return new SetOptionStatement(name, optionValue);
      }
      else if (reader.Current is Identifier t)
      {
        // Any other identifier-led SET consumes two tokens and is otherwise ignored, as in SET
        // NOCOUNT ON.
        reader.Read();
        reader.Read();
        return new SpecificStatement();
      }
      else
      {
        // Only one assignment is read here, and a comma after it is not consumed.
        variable = reader.ParseVariableReference();
        if (!reader.Match(typeof(Equality)))
        {
          throw new ParserSyntaxErrorException(reader.Location, "E2542-03: SQL statement SET expected '=' after variable name.");
        }
        reader.Read();
        value = reader.ParseExpression();
        set.AddAssignment(new VariableAssignment(variable, value));
        return set;
      }
    }
  }
}
