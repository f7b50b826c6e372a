/*
 * A condition joining its buckets with logical OR. The parameterless form passes a null bucket
 * list to the base.
 */
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;

using System.Collections.Generic;

namespace SOLDATRA.Language.Queries.Conditions
{
    internal class AnyCondition : Condition
    {
        public AnyCondition()
            : base(new LogicalOROperator(), null)
        {
        }

        public AnyCondition(IEnumerable<Bucket> buckets)
            : base(new LogicalOROperator(), buckets)
        {
        }
    }
}
