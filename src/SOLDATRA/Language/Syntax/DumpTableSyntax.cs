/*
 * Parses a table alias and an optional "INDEX n" clause into a DumpTableStatement; without the
 * clause the index stays 0.
 */
using System;

using SOLDATRA.Language.Statements.Diagnostics;
using SOLDATRA.Language.Syntax;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;


namespace SOLDATRA.Language.Syntax
{
  class DumpTableSyntax : ISQLSyntax
  {
    public object Parse( ISQLParserContext reader )
    {
      ITableAlias alias;
      var index = 0;

      alias = reader.ParseTableAlias();

      if ( reader.Match( typeof( INDEX)) )
      {
        reader.Read();
        if ( !reader.Match( typeof( Number ) ))
        {
          throw new Exception("Expected index number.");
        }
        // Read returns the number token while advancing past it, so the value is parsed and the
        // reader moves on in one step.
        index = Int32.Parse( reader.Read().Value );
      }

      return new DumpTableStatement(
        table: alias,
        index: index );
    }
  }
}
