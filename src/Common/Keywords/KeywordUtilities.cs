using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Keywords
{
	/// <summary>
	/// Static utility class to help in keyword indexing operations.
	/// </summary>
	public static class KeywordUtilities
	{
		/// <summary>
		/// Convert document identifier to keywords.
		/// </summary>
		/// <remarks>
		/// Keywords are intended to be used as terms in a document-term
		/// matrix (DTM), and enable searching text documents
		/// by keyword. This functions occurs after text extraction.
		/// https://en.wikipedia.org/wiki/Document-term_matrix
		/// </remarks>
		/// <param name="result"></param>
		/// <param name="filepath"></param>
		/// <param name="docid"></param>
		/// <param name="score"></param>
		/// <returns></returns>
		public static IEnumerable<KeywordSourceInformation> ConvertDocumentIdentifierToKeyword(object result, string filepath, string docid, long score)
		{
			// The full identifier is always emitted first at the caller's score, before any
			// splitting.
			yield return new KeywordSourceInformation(docid, filepath, score, result);
			var parts = docid.Split('.');
			if (1 < parts.Length)
			{
				// Each refinement halves or thirds the score, so the last dotted segment weighs
				// score/2 and its dashed tuples score/6 (e.g. 600 gives 300, then 100), using
				// integer division.
				score /= 2;
				var name = parts.Last();
				yield return new KeywordSourceInformation(name, filepath, score, result);
				// Only the last dotted segment is split into Caml elements; earlier segments
				// contribute nothing beyond the full identifier.
				var camlparts = new CamlNameConverter().ToCamlElements(name);
				if (1 < camlparts.Length)
				{
					score /= 3;
					foreach (var key in GenerateDashedTuples(camlparts))
						yield return new KeywordSourceInformation(key, filepath, score, result);
				}
			}
		}

		/// <summary>
		/// Emits every run of two or more consecutive parts joined by dashes; for parts a,b,c it
		/// yields a-b, b-c, a-b-c. Runs can repeat through the recursion, and the enumerable is
		/// re-walked by Count, Take and Skip on every step.
		/// </summary>
		private static IEnumerable<string> GenerateDashedTuples(IEnumerable<string> parts)
		{
			for (int j = 1; j < parts.Count(); j++)
			{
				// Take(j + 1) starts at two parts, so a single element is never emitted as a
				// dashed key.
				yield return parts.Take(j + 1).ToSeparatorList("-");
				foreach (var i in GenerateDashedTuples(parts.Skip(j))) yield return i;
			}
		}
	}
}
