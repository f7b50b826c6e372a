/*
 * An ordered list of OrderingValue entries that also reports search arguments for the entries that
 * sort directly on query columns. OrderingValue pairs one expression with a sort order and renders
 * DESC only for descending order.
 */
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.DQL
{
    using Abstract;
    using Queries;
    using QueryPlanning;
    using Extensions;
    using System.Collections.Generic;

    sealed class OrderingExpression : ValueList<OrderingValue>, ISearchArgumentSource
    {
        #region constructor

        public OrderingExpression()
        {
        }
	
        #endregion
	
        #region override

        /// <summary>
        /// Each argument keeps the entry's list position, so skipped entries leave gaps. For
        /// example, ordering by a, x + 1, b yields arguments at positions 0 and 2. Null entries are
        /// skipped.
        /// </summary>
        public IEnumerable<ISearchArgument> QuerySearchArguments()
        {
            for (int i = 0, n = Count; i < n; ++i)
            {
                OrderingValue entry = this[i];
                if (entry == null)
                    continue;

                Bucket expr = entry.Expression;
                // only if the order-by is on columns..
                IQueryColumn qc = expr as IQueryColumn;

                if( qc != null )
                    yield return new SearchArgument(qc, entry.Order, i);
            }
        }

        #endregion
    }

    sealed class OrderingValue : Bucket
    {
        #region constructor

        public OrderingValue(Bucket expression, SortOrder order)
        {
            Order = order;
            Expression = expression;
        }
	
        #endregion
	
        #region properties

        public SortOrder Order { get; set; }

        public Bucket Expression { get; private set; }

        #endregion
	
        #region override

        /// <summary>
        /// The expression is replaced by its validated result. A result that is not a Bucket throws
        /// E4204-10.
        /// </summary>
        public override void Validate(ISQLResolutionContext nc)
        {
            Expression = nc.ValidateBucket(Expression);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Write(Expression);

            if (Order == SortOrder.Descending)
                sb.Append(" DESC");
        }
        #endregion
    }
}
