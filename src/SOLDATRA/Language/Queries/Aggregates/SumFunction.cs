/*
 * SUM starts from the default load of the argument's numeric type and adds each row's value to the
 * aggregate variable. For example, rows 2 and 5 leave the start value plus 7.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.Exceptions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;
using SOLDATRA.Op.Stack;
using SOLDATRA.Op.Variables;

namespace SOLDATRA.Language.Queries.Aggregates
{
    internal class SumFunction : AggregateFunction
    {
        public override void EmitInitialization(StatementContext context)
        {
            // A non-numeric argument is rejected here, at emit time, with M2468-24.
            if (Argument.GetDataType() is NumericDataType datatype)
                context.Emit(datatype.DefaultValueLoadInstruction());
            else
                throw new ParserException("M2468-24: SQL aggregate requires numeric expression.");
        }
        /// <summary>
        /// Computes variable = variable + argument, with the addition typed by the variable's data
        /// type.
        /// </summary>
        public override void EmitAccumulator(StatementContext context)
        {
            var variable = Aggregate.Variable as IVariable;
            context.Emit(new VariableGet(variable));
            context.Emit(Argument);
            context.Emit(new BinaryOperation(new ArithmeticAdditionOperator(), variable.DataType));
            context.Emit(new VariableSet(variable));
        }
    }
}
