/*
 * Declares the return opcode. It overrides nothing, so the instruction base defines its encoding
 * and balance.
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
    [Opcode(OpcodeClass.Single)]
    class ProcedureReturn : ProcedureInstruction
    {
        public ProcedureReturn() : base()
        {
        }
    }
} // eof SOLDATRA.Op.Procedures
