/*
 * Parses DECLARE's comma-separated list of variable name and data type pairs into one
 * DeclareStatement; the loop runs while a comma follows, so "@a int, @b varchar(10)" declares two
 * variables.
 */
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.Statements.Variables;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  class DeclareSyntax : ISQLSyntax
  {
    public object Parse( ISQLParserContext reader )
    {
      var statement = new DeclareStatement();
      do
      {
        IVariable variable;
        var variableToken = reader.ReadExpect<VariableOrParameter>();
        var dataType = DataTypeSyntax.Parse( reader );
        variable = new Variable( variableToken.Value, dataType );
        statement.AddVariable( variable );
      } while ( reader.Read<Comma>() );
      return statement;
    }
  }
}
