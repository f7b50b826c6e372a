/*
 * Renders a rewrite element to SQL text by having it write into a fresh rewrite context, then
 * returning that context's text.
 */
using SOLDATRA.Language;

namespace SOLDATRA.Extensions
{
	static class ISQLRewriteElementExtensions
	{
		public static string ToSQL(this ISQLRewriteElement rewrite)
		{
			SOLDATRA.Parser.RewriteContext context = new Parser.RewriteContext();

			rewrite.GetReparseableString(context);

			return context.ToString();
		}
	}
}
