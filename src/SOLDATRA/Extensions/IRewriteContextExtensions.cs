/*
 * Appends one rewrite argument to a rewrite context, choosing how by the argument's runtime type.
 */
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Parser;
using SOLDATRA.Tokens;
using System;
using System.Linq;
using Common;

namespace SOLDATRA.Extensions
{
	static class IRewriteContextExtensions
	{
		public static void Write(this IRewriteContext writer, object argument)
		{
			// Checks run in this order, so a rewrite element writes itself before any other case
			// applies. A rewriteable's string is passed back through Write and dispatched again.
			// Quoted strings are single-quoted with inner quotes doubled. A null argument matches
			// no case and throws.
			if (argument is ISQLRewriteElement element) element.GetReparseableString(writer);
			else if (argument is ISQLRewriteable re) Write(writer, re.GetReparseableString());
			else if (argument is QuotedString qstring) writer.Append(qstring.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
			else if (argument is Token token) writer.Append(token.Value);
			else if (argument is String text) writer.Append(text);
			else throw new ArgumentException($"E4196-09: rewrite argument [{argument}] was not accepted.");
		}
	}
}
