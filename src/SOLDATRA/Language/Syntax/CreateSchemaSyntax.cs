/*
 * Parses CREATE SCHEMA with an optional numeric id before the name, then pushes a SchemaElements
 * parser state carrying the new Schema instead of returning a statement, which is why Parse
 * returns null; GetUnwindCondition matches any ISchema object.
 */
using System;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.ParserStates;
using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class CreateSchemaSyntax : ISQLSyntax, ISQLSyntaxUnwind
  {
    public string Name { get; private set; }
    public object Parse( ISQLParserContext pc )
    {
      // Without a leading number the schema is built with id -1.
      int id = -1;
      if ( pc.Match( typeof( Number ) ) )
      {
        id = Int32.Parse( pc.Current.Value );
        pc.Read();
      }
      if ( !pc.Match( typeof( Identifier ) ) )
      {
        throw new ParserSyntaxErrorException( pc.Location, "expected schema name identifier." );
      }

      Name = pc.Current.Value;
      pc.Read();
      pc.Push( new SchemaElements(), new Schema( Name, id ) );

      return null;
    }

    public Func<object, bool> GetUnwindCondition() => e => e is ISchema;
  }

}
