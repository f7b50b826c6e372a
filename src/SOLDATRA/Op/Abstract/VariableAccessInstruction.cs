/*
 * Base for instructions that refer to one variable; the variable is shown by name in debug text
 * and emitted as its stack index.
 */
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Abstract
{
    internal abstract class VariableAccessInstruction : VariableInstruction
    {
        public VariableAccessInstruction(IVariable variable)
            : base(variable)
        {
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Variable.Name;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(this.Variable.StackIndex);
        }
    }
}
