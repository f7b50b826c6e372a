/*
 * Builds a PrintStatement from the single expression that follows PRINT.
 */
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.Statements.Diagnostics;

namespace SOLDATRA.Language.Syntax
{
    internal class PrintSyntax : ISQLSyntax
    {
        /// <summary>
        /// Starts after PRINT token.
        /// </summary>
        public object Parse(ISQLParserContext pc)
        {
            return new PrintStatement(pc.ParseExpression());
        }
    }
}
