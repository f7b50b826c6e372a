/*
 * Turns a literal token into a Constant paired with a data type inferred from the token's kind:
 * whole numbers become INT or BIGINT, quoted strings VARCHAR sized to their value, floats FLOAT
 * and binary values VARBINARY sized to their byte count. The reader overload consumes one token
 * and passes it to the token overload, so callers already holding a token can skip the reader.
 */
using Common;
using System;
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.Factory;
using SOLDATRA.Language.Expressions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class ConstantSyntax
  {
    public static Constant Parse( ISQLParserContext reader )
    {
      var token = reader.Read();
      return Parse( token );
    }

    public static Constant Parse( Token token )
    {
      IDataType dataType;
      if ( token is Number numberToken )
      {
        dataType = GetDataTypeForNumber( numberToken );
      }
      else if ( token is QuotedString )
      {
        dataType = DataTypeFactory
          .Create( PhysicalSchema.DataTypeIdentifier.VARCHAR )
          .WithMaximumLength( token.Value.Length );
      }
      else if ( token is FloatValue )
      {
        dataType = DataTypeFactory
          .Create( PhysicalSchema.DataTypeIdentifier.FLOAT );
      }
      else if ( token is BinaryValue binaryValue )
      {
        dataType = DataTypeFactory
          .Create( PhysicalSchema.DataTypeIdentifier.VARBINARY )
          .WithMaximumLength( binaryValue.Data.Length );
      }
      else
      {
        throw new ArgumentException( $"E4195-04: unsupported constant [{token.GetType().Name}]." );
      }
      return new Constant( token, dataType );
    }


    static IDataType GetDataTypeForNumber( Number token )
    {
      var value = token.Value;
      // INT is tried first so the narrowest type wins: 2147483647 yields INT, 2147483648 fails
      // Int32 and yields BIGINT, and text beyond Int64 range throws.
      if ( Int32.TryParse( value, out var _ ) )
        return DataTypeFactory.Create( PhysicalSchema.DataTypeIdentifier.INT );
      if ( Int64.TryParse( value, out var _ ) )
        return DataTypeFactory.Create( PhysicalSchema.DataTypeIdentifier.BIGINT );
      throw new ArgumentException( $"E2138-09: malformed numeric value {value.Quote()}." );
    }
  }
}
