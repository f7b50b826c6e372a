/*
 * Base for instructions that raise a fixed status; the status is set once and appended to the
 * debug text.
 */
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Op.Abstract
{
    public abstract class RaiseErrorInstruction : Instruction
    {
        public DB_STATUS Status { get; private set; }

        public RaiseErrorInstruction(DB_STATUS status)
        {
            this.Status = status;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Status.ToString();
        }
    }
}
