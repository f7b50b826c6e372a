/*
 * Accumulates keyword records into an occurrence count and a running integer average of their
 * scores.
 */
using System;

namespace Common.Keywords
{
	public class KeywordAggregateInformation : KeywordInformation
	{
		private Int32 _occurs;
		private Int64 _score;

		public KeywordAggregateInformation(String keyword)
			: base(keyword)
		{
		}

		public override Int32 Occurs => this._occurs;

		public override Int64 Score => this._score;

		public Double Frequency
		{
			get;
			set;
		}

		public void Aggregate(KeywordInformation k)
		{
			if (this._occurs == 0)
			{
				this._score = k.Score;
				this._occurs++;
			}
			else
			{
				// Integer running mean: scores 10 then 5 give (1 × 10 + 5) / 2 = 7.
				this._score = (this._occurs * this._score + k.Score) / ++this._occurs;
			}
		}
	}
}
