/*
 * An IN test of a left expression against a subquery. Validation folds the membership check into
 * the subquery as an equality condition, so emitting the subquery's conditions performs the IN
 * test.
 */
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Relations
{
    using LogicalSchema.Operators;
    using Abstract;
    using Expressions;
    using Extensions;
    using Statements.Abstract;
    using Op.Stack;
	using System.Linq;
    
    class InRelation : QuantifiedSubQueryRelation
    {
        public InRelation(Bucket left, DataQueryStatement select)
            : base(select)
        {
            Left = left;
        }

        public Bucket Left { get; private set; }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Write(Left);
            sb.Append(" IN ( ");
            sb.Write(Query);
            sb.Append(" )");
        }

        /// <summary>
        /// The left side is validated first. Then Left = first select value is added to the query's
        /// conditions before base.Validate runs. Example: x IN (SELECT y FROM t) adds the condition
        /// x = y to the subquery. A query with no select values makes First() throw.
        /// </summary>
        public override void Validate(ISQLResolutionContext ns)
        {
            Left = ns.ValidateBucket(Left);

            // SELECT [one-term-list] FROM ....
            // attach the values to the nested query..
            var argument = new BinaryRelation(Left, Query.Values.First(), new CompareEqualityOperator());
            Query.AddCondition(argument);

            base.Validate(ns);
        }

        protected override void EmitCondition(StatementContext context, SubQueryStatement subquery)
        {
            context.Emit(GetConditions(subquery));
        }
    }
}
