/*
 * Holds a lowercased keyword with an overridable occurrence count, source URI and score; the base
 * defaults are 1, null and 1, and the source form stores a URI, a score and a context.
 */
using System;

namespace Common.Keywords
{
	public abstract class KeywordInformation
	{
		public readonly String Keyword;

		public virtual Int32 Occurs => 1;

		public virtual String OriginalURI => null;

		public virtual Int64 Score => 1;

		protected KeywordInformation(String keyword)
		{
			// A null keyword throws here.
			this.Keyword = keyword.ToLower();
		}
	}

	public class KeywordSourceInformation : KeywordInformation
	{
		private readonly Int64 _score;
		private readonly String _originaluri;
		private readonly Object _datacontext;

		public override String OriginalURI => this._originaluri;

		public Object DataContext => this._datacontext;

		public override Int64 Score => this._score;

		public KeywordSourceInformation(String keyword, String originaluri, Int64 score, Object datacontext)
			: base(keyword)
		{
			// A null URI throws; a null context is allowed.
			this._originaluri = originaluri ?? throw new ArgumentNullException();
			this._datacontext = datacontext;
			this._score = score;
		}
	}
}
