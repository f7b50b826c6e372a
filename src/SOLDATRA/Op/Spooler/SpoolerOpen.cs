/*
 * Opens a spooler created earlier. Its encoding is left to the subsequent-instruction base.
 */
using SOLDATRA.Op.Flow;
using System;

namespace SOLDATRA.Op.Spooler
{
    [Opcode(OpcodeClass.Single)]
    class SpoolerOpen : SpoolerSubsequentInstruction
    {
        public SpoolerOpen(SpoolerCreate open)  : base (open)
        {
        }
    }
} // eof SOLDATRA.Op.Spooler
