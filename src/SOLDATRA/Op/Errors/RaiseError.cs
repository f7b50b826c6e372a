/*
 * Raises the given database status with no condition. Emit writes only the status as an index and
 * does not call the base Emit, so the status is the whole operand.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Errors
{
    [Opcode(OpcodeClass.Single)]
    public class RaiseError : RaiseErrorInstruction
    {
        public RaiseError(DB_STATUS status) : base(status)
        {
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex((int)Status);
        }
    }
} // eof SOLDATRA.Op.Errors
