/*
 * Parses the list after GROUP, requiring BY and then one or more comma-separated expressions in
 * source order.
 */
using SOLDATRA.Tokens;

using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Relations;
using SOLDATRA.Language.Expressions;

using SOLDATRA.Language.DQL;

namespace SOLDATRA.Language.Syntax
{
	internal class GroupBySyntax
	{
		public static GroupingExpression ParseGroupByClause(ISQLParserContext reader)
		{
            GroupingExpression result = new GroupingExpression();
			reader.ReadExpect<BY>();

			do
			{
				Bucket evalue = reader.ParseExpression();

                result.Add(evalue);

			} while (reader.Read<Comma>());

			return result;
		}
	}
}
