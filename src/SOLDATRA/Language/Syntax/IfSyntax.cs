/*
 * Parses IF, a condition, and one statement, with an optional ELSE statement; an inner IF consumes
 * an ELSE first, so ELSE pairs with the nearest IF.
 */
using SOLDATRA.Tokens;

using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.Statements.Flow;


namespace SOLDATRA.Language.Syntax
{
    internal class IfSyntax : ISQLSyntax
    {
        /// <summary>
        /// Starts at IF token.
        /// </summary>
        public object Parse(ISQLParserContext reader)
        {
			reader.Read(typeof(IF));

			IfStatement result = new IfStatement();
			result.Condition = reader.ParseCondition();

			result.IfBranch = reader.ParseStatement();

			if (reader.Current is ELSE)
			{
				reader.Read();
				result.ElseBranch = reader.ParseStatement();
			}

            return result;
        }
    }
}
