/*
 * Advances a spooler created earlier and pushes one value, giving a balance of +1.
 */
using SOLDATRA.Op.Flow;
using System;

namespace SOLDATRA.Op.Spooler
{
    [Opcode(OpcodeClass.Single)]
    class SpoolerMove : SpoolerSubsequentInstruction
    {
        public override int Balance => 1;

        public SpoolerMove(SpoolerCreate open) : base(open)
        {
        }
    }
} // eof SOLDATRA.Op.Spooler
