/*
 * Leaves a procedure frame. It removes StackCount slots, so its balance is the negative of that
 * count, and it emits the count as the index.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Procedures
{
    [Opcode(OpcodeClass.Single, false)]
    class ProcedureLeave : ProcedureInstruction
    {
        public override int Balance => -StackCount;

        public int StackCount { get; set; }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + StackCount.ToString();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(StackCount);
        }
    }
} // eof SOLDATRA.Op.Procedures
