/*
 * List of buckets with SQL text forms and in-place validation. ToString joins the items' ToString
 * with commas inside parentheses, while the reparseable form writes the items' reparseable text
 * without parentheses.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SOLDATRA.Language.Abstract;
using SOLDATRA.Parser;

namespace SOLDATRA.Language
{
	internal class ValueList<T> : List<T>, ISQLResolutionElement where T : Bucket
	{
		public ValueList()
		{
		}

		public ValueList(IEnumerable<T> larg) : base(larg)
		{
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (var b in  this)
			{
				if (sb.Length > 0) sb.Append(", ");
				sb.Append(b.ToString());
			}
			return "(" + sb.ToString() + ")";
		}

		public string GetReparseableString()
		{
			var sb = new RewriteContext();
			GetReparseableString(sb);
			return sb.ToString();
		}

		public void GetReparseableString(IRewriteContext sb)
		{
			var prefix = string.Empty;
			foreach (var expr in this)
			{
				sb.Append(prefix);
				expr.GetReparseableString(sb);
				prefix = ", ";
			}
		}

		public void Validate(ISQLResolutionContext nc)
		{
			for (int i = 0; i < this.Count; i++)
			{
				// Each item is replaced by its validated result cast back to T, so a result of
				// another bucket type throws InvalidCastException.
				this[i] = (T)nc.ValidateBucket(this[i]);
			}
		}
	}

	internal class ValueList : ValueList<Bucket>
	{
		public ValueList() { }
		public ValueList(IEnumerable<Bucket> buckets) : base(buckets) { }
	}

	internal static class ValueListExtensions
	{
		public static ValueList CombineWith(this ValueList left, ValueList right)
		{
			// Union keeps left items first and drops duplicates by the buckets' equality: (a, b)
			// with (b, c) gives (a, b, c).
			return new ValueList(left.Union(right));
		}
	}
}
