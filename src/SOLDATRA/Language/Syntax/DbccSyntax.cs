/*
 * Parses the numeric code of a DBCC command into a DbccStatement and consumes it; any other token
 * raises an unexpected-token error.
 */
using System;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Statements;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class DbccSyntax : ISQLSyntax
  {
    public object Parse( ISQLParserContext pc )
    {
      if ( !pc.Match( typeof( Number ) ) )
      {
        throw new ParserUnexpectedTokenErrorException( pc );
      }

      var statement = new DbccStatement
      {
        Code = Int32.Parse( pc.Current.Value )
      };
      pc.Read();
      return statement;
    }
  }
}
