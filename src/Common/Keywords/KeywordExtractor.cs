/*
 * Walks an XML document depth-first and turns its text, titles and weighted meta content into
 * lowercase keywords, each keeping its highest score. Extract clears old results, seeds the boost
 * stack with BaseScore, recurses from the document element, and then copies the results out and
 * clears them. Title and h1 elements and scored meta tags push a boost for their span. ExtractText
 * tokenizes text, ProcessToken splits tokens into parts with growing divisors, and AddKeyword
 * scores each keyword from the top boost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Common.Tokenization;
using Common.Tokens;

namespace Common.Keywords
{
	public class KeywordExtractor
	{
		private readonly Dictionary<String, Int64> _results;
		private readonly Stack<Int64> _scoreboost;
		private static readonly HashSet<String> _headingelements = new HashSet<String>(new[] { "h1", "title", "head" });

		/// <summary>
		/// This property describes the impact of a keyword based on where this keyword was encountered.
		/// </summary>
		public const Int64 BoostMultipler = 7L;

		protected Int64 BaseScore
		{
			get;
			set;
		}

		public Boolean MetaOnly
		{
			get;
			set;
		}

		public String BaseURI
		{
			get;
			protected set;
		}

		/// <summary>
		/// Only the top boost counts, not the product of the stack: text under an h1 starts from 7
		/// × 3 = 21, and text under the root with BaseScore 0 starts from 0.
		/// </summary>
		protected Int64 Score => KeywordExtractor.BoostMultipler * this._scoreboost.Peek();

		public Object DataContext
		{
			get;
			protected set;
		}

		public KeywordExtractor()
		{
			this._results = new Dictionary<String, Int64>();
			this._scoreboost = new Stack<Int64>();
			this.BaseScore = 0;
		}

		public IEnumerable<KeywordSourceInformation> Extract(XmlDocument dom, String originaluri = null, Object datacontext = null)
		{
			try
			{
				dom = this.ValidateDOM(dom);
				this.ClearResults();
				this.PushBoost(this.BaseScore);
				this.BaseURI = originaluri ?? dom.BaseURI;
				this.DataContext = datacontext;
				this.ExtractRecurse(dom.DocumentElement);
			}
			finally
			{
				// Clearing in finally discards boosts left by a failed walk, so the next Extract
				// starts with an empty stack.
				this._scoreboost.Clear();
			}
			return this.DetachResults();
		}

		/// <summary>
		/// Lets subclasses walk a nested element with their own boost, which is popped even if the
		/// walk throws.
		/// </summary>
		protected void ExtractElement(XmlElement e, Int64 basescore)
		{
			try
			{
				this.PushBoost(basescore);
				this.ExtractRecurse(e);
			}
			finally
			{
				this.PopBoost();
			}
		}

		/// <summary>
		/// Returning false skips the whole subtree; the document element itself is never tested.
		/// </summary>
		protected virtual Boolean ShouldElementBeIncluded(XmlElement e)
		{
			var result = true;
			if (e.HasAttribute("nokeywords"))
			{
				result = false;
			}
			else
			{
				switch (e.LocalName)
				{
					case "code": result = false; break;
					case "xml": result = false; break;
				}
			}
			return result;
		}

		protected virtual Boolean ShouldElementBeBoosted(XmlElement e, out Int64 factor)
		{
			var result = false;
			switch (e.LocalName)
			{
				case "title":
				case "h1":
					factor = 3;
					result = true;
					break;
				default:
					factor = 1;
					result = false;
					break;
			}
			return result;
		}

		protected void ClearResults() => this._results.Clear();

		protected IEnumerable<KeywordSourceInformation> DetachResults()
		{
			var result = this._results.Select(e => new KeywordSourceInformation(e.Key, this.BaseURI, e.Value, this.DataContext)).ToList();
			this._results.Clear();
			return result;
		}

		/// <summary>
		/// Zero means the meta content is ignored; names arrive lowercased from ExtractMeta.
		/// </summary>
		protected virtual Int64 GetMetaBoostFactor(String name)
		{
			switch (name)
			{
				case "keywords":
					return 5;
				case "quasadex:relative:docid":
					return 3;
				default:
					return 0;
			}
		}

		protected virtual Boolean ShouldKeywordBeIncluded(String value) => true;

		private void ExtractRecurse(XmlElement e)
		{
			if ("meta".Equals(e.LocalName, StringComparison.InvariantCultureIgnoreCase))
			{
				this.ExtractMeta(e);
			}
			else if ("title".Equals(e.LocalName, StringComparison.InvariantCultureIgnoreCase))
			{
				// Title text is read whole here, and its text nodes are read again in the loop
				// below unless MetaOnly is set; repeated keywords keep the higher score.
				this.ExtractText(e, e.InnerText);
			}
			for (var child = e.FirstChild; child != null; child = child.NextSibling)
			{
				switch (child)
				{
					case XmlElement childElement:
						{
							if (this.ShouldElementBeIncluded(childElement))
							{
								var isboosted = this.ShouldElementBeBoosted(childElement, out var factor);
								if (isboosted)
								{
									this.PushBoost(factor);
								}
								this.ExtractRecurse(childElement);
								if (isboosted)
								{
									this.PopBoost();
								}
							}
							break;
						}
					// With MetaOnly set, text nodes are skipped, but titles and meta content are
					// still extracted.
					case XmlText e3 when !this.MetaOnly:
						{
							this.ExtractText(e, child.Value);
							break;
						}
				}
			}
		}

		private void ExtractMeta(XmlElement e)
		{
			var factor = 0L;
			// GetAttribute returns an empty string for a missing attribute, so a meta without a
			// name gets factor 0 and is skipped.
			var name = e.GetAttribute("name");
			var content = e.GetAttribute("content");
			name = name.ToLower();
			content = (String.IsNullOrWhiteSpace(content) ? null : content.Trim());
			factor = this.GetMetaBoostFactor(name);
			if ((0 < factor) && content != null)
			{
				try
				{
					this.PushBoost(factor);
					this.ExtractText(e, content);
				}
				finally
				{
					this.PopBoost();
				}
			}
		}

		private void ExtractText(XmlElement e, String text)
		{
			if (!String.IsNullOrWhiteSpace(text))
			{
				var reader = this.CreateReader();
				var tokens = reader.Read(text);
				foreach (var token in tokens)
				{
					switch (token)
					{
						case FileDelimiter cell: { break; }
						default: { this.ProcessToken(e, token, 1); break; }
					}
				}
			}
		}

		private XmlDocument ValidateDOM(XmlDocument dom)
		{
			if (dom.DocumentElement == null)
			{
				throw new ArgumentException("E2519-03: keyword argument did not contain a document-element.");
			}
			return dom;
		}

		private void PushBoost(Int64 boost)
		{
			this._scoreboost.Push(boost);
		}

		private void PopBoost()
		{
			this._scoreboost.Pop();
		}

		private TokenReader CreateReader()
		{
			var result = new TokenReader();
			result.Settings.OmitWhitespace = false;
			return result;
		}

		private void ProcessToken(XmlElement e, Token token, Int64 divisor)
		{
			switch (token)
			{
				case Identifier i:
					{
						this.AddKeyword(token.Value, divisor);
						// When the converter returns more than one part, each part is processed
						// again as an identifier with the divisor doubled; in an h1, a 10-letter
						// identifier scores ceil((21 + 10) / 1) = 31 and a 5-letter part scores
						// ceil((21 + 5) / 2) = 13.
						var nameParts = new CamlNameConverter().ToCamlElements(token.Value);
						if (nameParts.Length > 1)
						{
							foreach (var value in nameParts)
							{
								this.ProcessToken(e, new Identifier(value), 2 * divisor);
							}
						}
						break;
					}
				case Number i:
					{
						if (token.Value.Length >= 3)
						{
							this.AddKeyword(token.Value, divisor);
						}
						break;
					}
				case SeparatedString _:
				case UrlString _:
				case QuotedString _:
					{
						// FirstOrDefault avoids throwing on an empty value; strings starting with
						// a digit or underscore are not added whole, but their elements still are,
						// at three times the divisor.
						var firstchar = token.Value.FirstOrDefault();
						if (!Char.IsDigit(firstchar) && firstchar != '_')
						{
							this.AddKeyword(token.Value, divisor);
						}
						foreach (var element in token.ToElements(t => token.GetType().IsAssignableFrom(t)))
						{
							this.ProcessToken(e, element, divisor * 3);
						}
						break;
					}
				case FileDelimiter _:
				case Whitespace _:
				case Separator _:
				case Interpunction _:
				case Atomic _:
					{
						break;
					}
				default:
					{
						Log.Debug("W2210-11: token {0} [{1}] ignored.", token, token.GetType().Name);
						break;
					}
			}
		}

		private void AddKeyword(String keyword, Int64 divisor)
		{
			keyword = keyword.ToLowerInvariant();
			if (this.ShouldKeywordBeIncluded(keyword))
			{
				var score = this.Score;
				score = this.Score + keyword.Length;
				// Score is ceil((7 × top boost + keyword length) / divisor); for example, a
				// 4-letter word in body text with BaseScore 0 and divisor 1 scores 4.
				score = (Int64)Math.Ceiling(1.0 * score / divisor);
				// A keyword seen again keeps only its highest score; scores do not add up.
				if (!this._results.TryGetValue(keyword, out var currscore))
				{
					this._results.Add(keyword, score);
				}
				else if (score > currscore)
				{
					this._results[keyword] = score;
				}
			}
		}
	}
}
