/*
 * COUNT starts from integer 0 and adds 1 per row without emitting its argument, so after three
 * rows the variable holds 3. The result type is INT.
 */
using SOLDATRA.Factory;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.Stack;
using SOLDATRA.Op.Variables;

namespace SOLDATRA.Language.Queries.Aggregates
{
    internal class CountFunction : AggregateFunction
    {
        public CountFunction()
        {
            SetDataType(DataTypeFactory.INT);
        }

        public override void EmitInitialization(StatementContext context)
        {
            context.Emit(new LoadInt32(0));
        }

        public override void EmitAccumulator(StatementContext context)
        {
            context.Emit(new VariableGet(Aggregate.Variable));
            context.Emit(new LoadInt32(1));
            context.Emit(BinaryOperation.Addition(Aggregate.Variable.DataType));
            context.Emit(new VariableSet(Aggregate.Variable));
        }
    }
}
