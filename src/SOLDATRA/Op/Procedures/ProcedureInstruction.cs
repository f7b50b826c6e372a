/*
 * Abstract base that groups procedure-frame opcodes and adds nothing to Instruction.
 */
using SOLDATRA.Diagnostics;
using SOLDATRA.JIT;

namespace SOLDATRA.Op.Procedures
{
    abstract class ProcedureInstruction : Instruction
    {
        protected ProcedureInstruction() : base()
        {
        }
    }
} // eof SOLDATRA.Op.Procedures
