/*
 * Parses a type name into an IDataType from DataTypeFactory and, for types that take a length, an
 * optional bracketed length given as a number or MAX. Leaving out the brackets is allowed unless
 * the type requires a length; then no length is set here and the type keeps what the factory gave
 * it.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.Exceptions;
using SOLDATRA.Factory;
using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class DataTypeSyntax
  {
    public static IDataType Parse( ISQLParserContext reader )
    {
      var dataType = DataTypeFactory.Create( reader.Current.Value );
      reader.Read();
      if ( dataType.HasLengthSpecification )
      {
        if ( !reader.Read<BracketOpen>() )
        {
          if ( dataType.RequiresLengthSpecification )
          {
            throw new ParserSyntaxErrorException(reader.Location, $"data type {dataType.TypeName} requires length specification.");
          }
        }
        else
        {
          int maxLength;
          if ( reader.Match( typeof( MAX ) ) )
          {
            // MAX maps to the type's own MaximumAllowableLength, so "max" and an explicit number
            // share the same SetMaximumLength path.
            maxLength = dataType.MaximumAllowableLength;
          }
          else if ( reader.Match( typeof( Number ) ) )
          {
            // int.Parse throws OverflowException for a length beyond Int32 range.
            maxLength = int.Parse( reader.Current.Value );
          }
          else
          {
            throw new ParserSyntaxErrorException( reader.Location, $"numeric length specification or 'max' expected." );
          }
          dataType.SetMaximumLength( maxLength );
          // Both branches above left the length token current, so it is consumed here before the
          // close bracket is required.
          reader.Read();
          if ( !reader.Read<BracketClose>() )
          {
            throw new ParserExpectedTokenErrorException( reader.Location, new BracketClose(), reader.Current );
          }
        }
      }
      return dataType;
    }
  }
}
