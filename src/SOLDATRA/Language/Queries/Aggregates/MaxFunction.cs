/*
 * MAX, accumulated through MinMaxBase with the Maximum method.
 */
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Language.Queries.Aggregates
{
    internal class MaxFunction : MinMaxBase
    {
        public override AggregateMethod Method { get => AggregateMethod.Maximum; }
    }
}
