/*
 * Folds one value into an aggregate variable. The instruction consumes one stack entry, hence
 * Balance -1. It emits the aggregate method as the flags byte, followed by the variable's stack
 * index.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;

namespace SOLDATRA.Op.Aggregate
{
    [Opcode(OpcodeClass.Single, false)]
    internal class AggregateAccumulate : Instruction
    {
        public override int Balance { get { return -1; } }

        public IVariable Variable { get; private set; }
        public AggregateMethod Method { get; private set; }

        public AggregateAccumulate(IVariable v, AggregateMethod method)
        {
            Variable = v;
            Method = method;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result)
                + Variable.Name + ", " + Method.ToString();
        }

        public override void Emit(IInstructionWriter writer)
        {
            // Method is cast to a byte, so its numeric value must fit the flags field.
            writer.WriteFlags((byte)Method);
            writer.WriteIndex(Variable.StackIndex);
        }
    }
}
