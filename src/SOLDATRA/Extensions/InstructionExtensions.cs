/*
 * Looks up an instruction's code from its runtime type through InstructionFactory, and builds the
 * first instruction word from it.
 */
using SOLDATRA.Interop;
using SOLDATRA.Op;

namespace SOLDATRA.Extensions
{
    internal static class InstructionExtensions
    {
        public static InstructionCode GetInstructionCode(this Instruction ins)
        {
            return InstructionFactory.GetInstructionCode(ins.GetType());
        }

        public static uint GetInstructionWordOne(this Instruction ins, out OpcodeAttribute attribute)
        {
            InstructionCode fun = InstructionFactory.GetInstructionCode(ins.GetType(), out attribute);

            // Shifts the opcode attribute's class and the instruction code to their format offsets
            // and ORs them together; the attribute is also handed back to the caller.
            return (uint)attribute.Class << InstructionFormat.ClassOffset
                | (uint)fun << InstructionFormat.OpcodeOffset;
        }
    }
}
