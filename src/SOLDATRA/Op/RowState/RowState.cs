/*
 * Row-count opcodes for tracking and limiting affected rows. RowCountSetLimit pops one value.
 * RowCountBranch reuses the branch encoding and supplies VM code that jumps only when a limit is
 * set and the current count exceeds it. The other indications add no members.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Flow;
using System;
using System.Linq;

namespace SOLDATRA.Op.RowState
{
    abstract class RowCountIndication : Instruction
    {
        protected RowCountIndication() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single)]
    class RowCountComplete : RowCountIndication
    {
        public RowCountComplete() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single)]
    class RowCountIncrement : RowCountIndication
    {
        public RowCountIncrement() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single)]
    class RowCountBranch : Branch
    {
        public RowCountBranch(Label label) : base(label)
        {
        }

        /// <summary>
        /// With limit 10, the VM code jumps at count 11 but not at 10. If no limit was set, it
        /// raises a status instead of branching.
        /// </summary>
        public static void EmitVMCode(ISourceCodeOutput emit)
        {
            emit.EmitCode(@"if (c->IsRowCountLimit) {
                    // row-count limit exceeded?
                    if (c->RowCountLimit < c->CurrentRowCount)
                    {
                        // yes, branch
                        VmJump(c, ins);
                    }
                }
	            else
	            {
                    VmRaiseStatus(c, DB_E_ROWCOUNT_LIMIT_NOT_SET);
                }");
        }
    }

    /// <summary>
    /// Consumes one stack value, giving a balance of -1.
    /// </summary>
    [Opcode(OpcodeClass.Single)]
    class RowCountSetLimit : RowCountIndication
    {
        public override int Balance => -1;

        public RowCountSetLimit() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single)]
    class RowCountReset : RowCountIndication
    {
        public RowCountReset() : base()
        {
        }
    }
} // eof SOLDATRA.Op.RowState
