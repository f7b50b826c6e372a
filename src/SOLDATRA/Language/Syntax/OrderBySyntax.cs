/*
 * Parses the list after ORDER, requiring BY and then comma-separated expressions, each with an
 * optional DESC or ASC that defaults to ascending.
 */
using SOLDATRA.Tokens;
using SOLDATRA.LogicalSchema;

using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Relations;


namespace SOLDATRA.Language.Syntax
{
    internal class OrderBySyntax
    {
        public static OrderingExpression ParseOrderByClause(ISQLParserContext reader)
        {
            var result = new OrderingExpression();
            reader.ReadExpect<BY>();

            do
            {
                Bucket evalue;
                SortOrder direction = SortOrder.Ascending;

                evalue = reader.ParseExpression();

                if (reader.Read<DESC>())
                    direction = SortOrder.Descending;
                else if (reader.Read<ASC>())
                    direction = SortOrder.Ascending;

                result.Add(new OrderingValue(evalue, direction));

            } while (reader.Read<Comma>());

            return result;
        }
    }
}
