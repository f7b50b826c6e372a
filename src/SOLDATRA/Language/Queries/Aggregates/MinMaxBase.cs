/*
 * The shared MIN and MAX accumulation: each row pushes the argument value and lets
 * AggregateAccumulate combine it into the aggregate variable using the subclass's Method.
 */
using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Aggregate;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Language.Queries.Aggregates
{
    internal abstract class MinMaxBase : AggregateFunction
    {
        public abstract AggregateMethod Method { get; }

        public override void EmitAccumulator(StatementContext context)
        {
            context.Emit(Argument);
            context.Emit(new AggregateAccumulate(Aggregate.Variable, Method));
        }
    }
}
