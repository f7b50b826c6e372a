/*
 * Ties one aggregate function to a variable: the constructor links the function back to this
 * aggregate, EmitInitialization emits the function's setup followed by a VariableSet on Variable,
 * which must be assigned by then, and Emit emits one accumulator step.
 */
using SOLDATRA.Op.Variables;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Queries
{
    internal class Aggregate :
                   IGenerateCode
    {
        public AggregateFunction
          Function { get; }

        public IVariable
          Variable { get; set; }

        public IDataType
          DataType { get { return this.Function.GetDataType(); } }

        public Aggregate(AggregateFunction function)
       {
           this.Function = function;
           Function.Aggregate = this;
       }

        public virtual void EmitInitialization(StatementContext context)
        {
            Function.EmitInitialization(context);
            context.Emit(new VariableSet(Variable));
        }

        public void Emit(StatementContext context)
        {
            Function.EmitAccumulator(context);
        }
    }
}
