/*
 * Abstract base that groups cursor instructions without adding any members.
 */
using SOLDATRA.Op;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Abstract
{
    internal abstract class CursorInstruction : Instruction
    {
        protected CursorInstruction()
        {
        }
    }
}
