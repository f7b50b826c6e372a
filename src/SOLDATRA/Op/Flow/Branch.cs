/*
 * Abstract base for label-targeted jumps. It holds the label and a settable resolved target, and
 * emits the target as an offset from this instruction's own address.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;

namespace SOLDATRA.Op.Flow
{
    abstract class Branch : FlowInstruction
    {
        public Label Label { get; }

        public int TargetAddress { get; set; }

        protected Branch(Label label)
        {
            this.Label = label;
        }

        protected override string DecorateToString(string result)
        {
            return result + Label.Tag;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // A TargetAddress of zero is treated as unset and written as -1. Otherwise the offset
            // is relative: a target of 40 from address 25 writes 15.
            if (this.TargetAddress == 0)
            {
                writer.WriteIndex(-1);
            }
            else
            {
                writer.WriteIndex(TargetAddress - Address);
            }
        }
    }
} // eof SOLDATRA.Op.Flow
