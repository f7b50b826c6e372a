/*
 * Parses a named table constraint once CONSTRAINT itself has been consumed: the name identifier,
 * then PRIMARY KEY, UNIQUE or FOREIGN KEY, then a bracketed column list whose names are added to
 * the constraint in order. A foreign key additionally has its referenced key parsed afterwards by
 * ReferenceKeySyntax.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Constraints;
using SOLDATRA.Tokens;


namespace SOLDATRA.Language.Syntax
{
  class ConstraintSyntax
  {
    public Constraint Parse( ISQLParserContext reader )
    {
      if ( !reader.Match( typeof( Identifier ) ) )
      {
        throw new ParserSyntaxErrorException( reader.Location, $"constraint identifier expected." );
      }
      var name = reader.Current;
      reader.Read();

      Constraint result;
      if ( reader.Match( typeof( PRIMARY ) ) )
      {
        result = new SOLDATRA.Language.Constraints.PrimaryKeyConstraint( name.Value );
        // PRIMARY was only matched, so it is consumed here; KEY is then checked and consumed by
        // one Read(type) call, and its absence reports KEY as the expected token.
        reader.Read();
        if ( !reader.Read( typeof( KEY ) ) )
        {
          throw new ParserExpectedTokenErrorException( reader, new KEY() );
        }
      }
      else if ( reader.Match( typeof( UNIQUE ) ) )
      {
        result = new SOLDATRA.Language.Constraints.UniqueKeyConstraint( name.Value );
        reader.Read();
      }
      else if ( reader.Match( typeof( FOREIGN ) ) )
      {
        result = new ForeignKeyConstraint( name.Value );
        reader.Read();
        if ( !reader.Read( typeof( KEY ) ) )
        {
          throw new ParserExpectedTokenErrorException( reader, new KEY() );
        }
      }
      else
      {
        throw new ParserUnexpectedTokenErrorException( reader );
      }
      // All three kinds meet here, so each needs the open bracket; UNIQUE reaches it directly,
      // with no KEY word between.
      if ( !reader.Read( typeof( BracketOpen ) ) )
      {
        throw new ParserUnexpectedTokenErrorException( reader );
      }
      var columnList = new UniqueColumnNameListSyntax().Parse( reader );
      foreach ( var column in columnList )
      {
        result.AddObject( column );
      }
      // The closing bracket must follow the column list, and for a foreign key the reference part
      // comes only after it.
      if ( !reader.Read( typeof( BracketClose ) ) )
      {
        throw new ParserExpectedTokenErrorException( reader, new BracketClose() );
      }

      if ( result is ForeignKeyConstraint foreignKeyConstraint )
      {
        foreignKeyConstraint.References = new ReferenceKeySyntax().Parse( reader );
      }
      return result;
    }
  }
}
