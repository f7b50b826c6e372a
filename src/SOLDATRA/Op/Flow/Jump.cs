/*
 * Unconditional branch that pops nothing and always jumps to its label's target. It uses the
 * branch base's relative-offset encoding.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;
using System;
using System.Linq;

namespace SOLDATRA.Op.Flow
{
    [Opcode(OpcodeClass.Single, false)]
    class Jump : Branch
    {
        public Jump(Label label) : base(label)
        {
        }

        public static void EmitVMCode(ISourceCodeOutput emit)
        {
            emit.EmitCode(@"VmJump(c, ins);");
        }
    }
} // eof SOLDATRA.Op.Flow
