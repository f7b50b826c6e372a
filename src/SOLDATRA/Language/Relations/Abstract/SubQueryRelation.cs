/*
 * Wraps a data query as a predicate: validation and variable allocation pass straight to the
 * query, and search arguments come from the query's condition. Emitting either hands off to the
 * subclass's EmitCondition for a subquery inside a nested iteration or emits the whole query.
 */
using System.Collections.Generic;

using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.QueryPlanning;
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Queries;

namespace SOLDATRA.Language.Relations.Abstract
{
    internal abstract class SubQueryRelation
        : Relation, 
          ISearchArgumentSource
    {
        public DataQueryStatement
          Query { get; }

        internal Iteration
          Iteration { get; set; }

        public SubQueryRelation(DataQueryStatement select)
        {
            this.Query = select ?? throw new System.ArgumentNullException(nameof(select));
        }

        public IEnumerable<ISearchArgument> QuerySearchArguments()
        {
            // A condition that is not an ISearchArgumentSource yields no search arguments; as an
            // iterator this re-reads Query.Condition each time it is enumerated.
            var condition = this.Query.Condition;
            var source = condition as ISearchArgumentSource;
            if (source != null)
            {
                foreach (var sarg in source.QuerySearchArguments())
                { yield return sarg; }
            }
        }

        public override void AllocateVariables(StatementContext context)
        {
            Query.AllocateVariables(context);
        }

        public override void Validate(ISQLResolutionContext ns) => Query.Validate(ns);

        protected abstract void EmitCondition(StatementContext context, SubQueryStatement subquery);
 
        public override void Emit(StatementContext context)
        {
            var subquery = Query as SubQueryStatement;
            // Only a SubQueryStatement flagged IsPartOfNestedIteration goes to EmitCondition; any
            // other query is emitted as it is.
            if (subquery != null && subquery.IsPartOfNestedIteration)
            {
                EmitCondition(context, subquery);
            }
            else
            {
                context.Emit(Query);
            }
        }
    }
}
