/*
 * Base that holds the variable an instruction works on; it is set once in the constructor and not
 * changed afterwards.
 */
using SOLDATRA.Op;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Abstract
{
    internal abstract class VariableInstruction : Instruction
    {
        public IVariable Variable { get; private set; }

        public VariableInstruction(IVariable variable)
        {
            this.Variable = variable;
        }
    }
}
