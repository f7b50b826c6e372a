/*
 * Unresolved column name taken from a token. Validation passes the name to the context's GetColumn
 * and returns whatever that yields, and rewriting writes the bare name.
 */
using SOLDATRA.Extensions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Queries
{
	internal class ColumnReference : Bucket, ISQLResolutionItem
	{
		// attributes

		public string Name	{ get; }
		
 
		// constructors

		public ColumnReference(Tokens.Token id)
		{
			Name = id.Value;
		}

		object ISQLResolutionItem.Validate(ISQLResolutionContext nc)
		{
			return nc.GetColumn(Name);
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write(Name);
		}
	}
}
