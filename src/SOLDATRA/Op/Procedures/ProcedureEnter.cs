/*
 * Enters a procedure frame. Its balance equals CursorCount, and that count is emitted as the
 * index.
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
    class ProcedureEnter : ProcedureInstruction
    {
        /// <summary>
        /// The stack grows by one slot per cursor, so 2 cursors give +2. CursorCount must be set
        /// before the balance is read.
        /// </summary>
        public override int Balance => CursorCount;

        public int CursorCount { get; set; }

        public ProcedureEnter() : base()
        {
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + CursorCount.ToString();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(CursorCount);
        }
    }
} // eof SOLDATRA.Op.Procedures
