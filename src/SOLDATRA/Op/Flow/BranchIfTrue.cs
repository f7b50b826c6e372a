/*
 * Pops a bit from the VM stack and jumps to the label's target when that bit is true. EmitVMCode
 * supplies the VM-side source for this opcode.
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
    class BranchIfTrue : Branch
    {
        public override int Balance => -1;

        public BranchIfTrue(Label label) : base(label)
        {
        }

        public static void EmitVMCode(ISourceCodeOutput emit)
        {
            emit.EmitCode(@"if(VmStackPopBit(c)) VmJump(c, ins);");
        }
    }
} // eof SOLDATRA.Op.Flow
