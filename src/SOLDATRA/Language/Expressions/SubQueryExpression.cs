/*
 * Wraps a data query so it can be used as a value expression. Validation, variable allocation and
 * emission are passed to the query, the data type is copied from the query once it is validated,
 * and the query renders inside parentheses.
 */
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Expressions
{
    using LogicalSchema;
	using System;
    using Op;
    using Extensions;
    
    class SubQueryExpression : Bucket, IGenerateCode
    {
        public DataQueryStatement Query { get; }

        public SubQueryExpression(DataQueryStatement query)
        {
            // A null query is rejected at construction, so later calls can use Query without a
            // null check.
            Query = query ?? throw new ArgumentNullException("query");
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            Query.Validate(nc);
            // Must follow Query.Validate so that the query's data type is already set when it is
            // copied.
            SetDataType(Query.GetDataType());
        }

        public void Emit(StatementContext context)
        {
            Query.Emit(context);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Query.AllocateVariables(context);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Write("( ");
            sb.Write(Query);
            sb.Write(" )");
        }
    }
}
