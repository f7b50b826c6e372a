/*
 * MIN, accumulated through MinMaxBase with the Minimum method.
 */
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Language.Queries.Aggregates
{
    internal class MinFunction : MinMaxBase
    {
        public override AggregateMethod Method { get => AggregateMethod.Minimum; }
    }
}
