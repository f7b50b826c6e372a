/*
 * An EXISTS test over a subquery. It renders as "EXISTS ( query )" and emits the subquery's
 * conditions, obtained from GetConditions, as its condition.
 */
namespace SOLDATRA.Language.Relations
{
    using LogicalSchema;
    using Statements.Abstract;
    using Op.Stack;
	using Relations.Abstract;
    using Queries;
	using Extensions;
    
    class ExistsRelation : QuantifiedSubQueryRelation
    {
        public ExistsRelation(DataQueryStatement select)
            : base(select)
        {
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("EXISTS ( ");
            sb.Write(Query);
            sb.Append(" )");
        }

        protected override void EmitCondition(StatementContext context, SubQueryStatement subquery)
        {
            context.Emit(GetConditions(subquery));
        }
    }
}
