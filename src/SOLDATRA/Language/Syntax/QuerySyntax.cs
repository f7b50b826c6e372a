/*
 * Shared parser helpers for SELECT and UPDATE. One reads the comma-separated list of result items
 * or assignments. The other reads the trailing FROM, WHERE, GROUP and ORDER clauses into a data
 * statement. Both consume tokens from the parser context and build language objects from them.
 */
using System.Linq;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Queries;
using SOLDATRA.Tokens;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.DML;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.ParserStates;
using Common;

namespace SOLDATRA.Language.Syntax
{
  internal abstract class QuerySyntax
  {
    protected static ValueList ParseQueryResultList(ISQLParserContext reader, bool supportwildcard = false,
      bool isupdate = false)
    {
      ValueList values = new ValueList();
      do
      {
        Token variableToken, token;
        VariableReference variable = null;
        ColumnReference column = null;
        token = null;
        // A bare * becomes a column wildcard only when the caller allows it. UPDATE passes false,
        // so a * there raises a syntax error.
        if (reader.Read(typeof(Multiply)))
        {
          if (supportwildcard)
          {
            values.Add(new ColumnWildcard());
          }
          else throw new ParserSyntaxErrorException(reader.Location,"E4203-06: wildcard not supported at this place.");
        }
        else
        {
          if (reader.Match(typeof(VariableOrParameter)))
          {
            // A variable followed by = is an assignment target. Otherwise the token is put back,
            // so the variable is parsed as part of the expression.
            variableToken = reader.Read();
            if (reader.Read(typeof(Equality)))
            {
              variable = reader.ParseVariableReference(variableToken.Value);
            }
            else reader.PutBack(variableToken);
          }
          else if (reader.Match(typeof(Identifier)))
          {
            token = reader.Read();
            // An identifier followed by = becomes a column target only in update mode. Outside
            // update mode the = is still consumed and the identifier kept, so the following
            // expression gets that name as a label, as in SELECT total = a + b.
            if (reader.Read<Equality>())
            {
              if (isupdate)
              {
                column = new ColumnReference(token);
              }
            }
            else
            {
              reader.PutBack(token);
              token = null;
            }
          }
          Bucket expression = reader.ParseExpression();
          if (reader.Read<AS>())
          {
            token = reader.ReadExpect<Identifier>();
          }
          // An assignment or column binding takes priority over any label, so a name read after AS
          // for such a target is not used.
          if (variable != null)
          {
            values.Add(new VariableAssignment(variable, expression));
          }
          else if (column != null)
          {
            values.Add(new ColumnValueBinding(column, expression));
          }
          else
          {
            if (token != null)
            {
              expression = new LabeledExpression(expression, token.Value);
            }
            values.Add(expression);
          }
        }
      } while (reader.Read(typeof(Comma)));
      return values;
    }

    protected static void ParseQueryClauses(ISQLParserContext reader, DataStatement statement)
    {
      AllCondition condition = new AllCondition();
      // The clauses are tried in the fixed order FROM, WHERE, GROUP, ORDER. Each is optional, and
      // a clause out of that order is left unread for the caller.
      if (reader.Read<FROM>())
      {
        statement.AddTableSource(FromSyntax.Parse(reader));
      }
      if (reader.Read<WHERE>())
      {
        condition.AddRelation(reader.ParseCondition());
      }
      if(reader.Read<GROUP>())
      {
        statement.SetGrouping(GroupBySyntax.ParseGroupByClause(reader));
      }
      if(reader.Read<ORDER>())
      {
        statement.SetOrdering(OrderBySyntax.ParseOrderByClause(reader));
      }
      // The AllCondition is attached only if WHERE supplied a relation, so a query without WHERE
      // gets no condition.
      if (condition.Relations.Any())
      {
        statement.AddCondition(condition);
      }
    }
  }
}
