/*
 * Abstract base that groups control-flow opcodes and adds no members.
 */
using SOLDATRA.JIT;

namespace SOLDATRA.Op.Flow
{
    abstract class FlowInstruction : Instruction
    {
        protected FlowInstruction() : base()
        {
        }
    }
} // eof SOLDATRA.Op.Flow
