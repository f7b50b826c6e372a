/*
 * Base for subquery relations that build their test from the subquery's condition plus the
 * conditions of every query source, and that count as constant exactly when the query's condition
 * is.
 */
using System.Linq;

using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema.Operators;

namespace SOLDATRA.Language.Relations.Abstract
{
    internal abstract class QuantifiedSubQueryRelation :
                            SubQueryRelation
    {
        protected QuantifiedSubQueryRelation(DataQueryStatement select)
            : base(select)
        {
        }

        protected AllCondition GetConditions(SubQueryStatement subquery)
        {
            // Starts from the subquery's own condition, then adds one condition per source in
            // Sources order.
            var condition = new AllCondition(subquery.Condition);

            foreach (var c in this.Query.Sources.Select(s => s.GetConditions()))
            { condition.AddCondition(c); }

            return condition;
        }

        protected override bool GetIsConstant()
        {
            return this.Query.Condition.IsConstant;
        }
    }
}
