/*
 * Conditional form of the raise-error opcode. It consumes one stack value as its condition, a
 * balance of -1, and leaves encoding to the raise-error base.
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
    class RaiseErrorIfFalse : RaiseErrorInstruction
    {
        public override int Balance => -1;

        public RaiseErrorIfFalse(DB_STATUS status) : base(status)
        {
        }
    }
} // eof SOLDATRA.Op.Errors
