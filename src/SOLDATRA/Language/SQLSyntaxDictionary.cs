/*
 * Maps keyword sequences to syntax types, loading those types from SQLSyntaxTypeSet after
 * registering "Syntax" as a suffix to trim.
 */
using Common;
using Common.Commands;
using System;
using System.Linq;

namespace SOLDATRA.Language
{
	internal class SQLSyntaxDictionary :CommandDictionary
	{
		public SQLSyntaxDictionary()
		{
			AddTrimSuffixes("Syntax");
			AddTypes(new SQLSyntaxTypeSet().GetTypes());
		}

		/// <summary>
		/// A conclusive selection takes its first result, an ambiguous one takes the result with
		/// the lowest Rank, and no match yields null and false.
		/// </summary>
		public bool TryGetSyntax(System.Collections.Generic.IEnumerable<string> names,out Type syntaxtype)
		{
			CommandSelection match = Select(names,null);
			if (match.IsConclusive)
				syntaxtype = match.Results.First().SyntaxType;
			else if (!match.NoMatch)
				syntaxtype = match.Results.OrderBy(e => e.Rank).Select(e => e.SyntaxType).FirstOrDefault();
			else
				syntaxtype = null;
			return null != syntaxtype;
		}
	}
}
