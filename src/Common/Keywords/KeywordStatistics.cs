/*
 * Merges keyword records into one aggregate per keyword, kept sorted by keyword. AddRange folds
 * each record into its aggregate, CalculateFrequencies sets each aggregate's share of all
 * occurrences, and Entries lists aggregates by descending occurrence count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Keywords
{
	public class KeywordStatistics
	{
		private readonly SortedDictionary<String, KeywordAggregateInformation> _keywords;

		public Int32 Count => this._keywords.Count;

		public IEnumerable<String> Keywords => this._keywords.Keys;

		public IEnumerable<KeywordInformation> Entries => this._keywords.Values.OrderByDescending(e => e.Occurs);

		public KeywordStatistics()
		{
			this._keywords = new SortedDictionary<String, KeywordAggregateInformation>();
		}

		/// <summary>
		/// Stored keys are lowercase, so search terms match only in lowercase; absent ones are
		/// skipped.
		/// </summary>
		public IEnumerable<KeywordInformation> SearchEntries(IEnumerable<String> keywords)
		{
			foreach (var keyword in keywords)
			{
				if (this._keywords.TryGetValue(keyword, out var info))
				{
					yield return info;
				}
			}
		}

		public void AddRange(IEnumerable<KeywordInformation> keywords)
		{
			foreach (var keyword in keywords)
			{
				if (!this._keywords.TryGetValue(keyword.Keyword, out var value))
				{
					value = new KeywordAggregateInformation(keyword.Keyword);
					this._keywords.Add(value.Keyword, value);
				}
				value.Aggregate(keyword);
			}
		}

		public void CalculateFrequencies()
		{
			var occurs = this._keywords.Values.Sum(e => e.Occurs);
			foreach (var e in this._keywords.Values.OrderByDescending(e => e.Occurs))
			{
				// Occurrences of 3, 1 and 1 give 0.6, 0.2 and 0.2.
				e.Frequency = (1D * e.Occurs) / occurs;
			}
		}
	}
}
