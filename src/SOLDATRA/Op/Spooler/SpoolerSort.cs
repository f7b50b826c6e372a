/*
 * Sorts a spooler created earlier. Its encoding is left to the subsequent-instruction base.
 */
using SOLDATRA.Op.Flow;
using System;

namespace SOLDATRA.Op.Spooler
{
    [Opcode(OpcodeClass.Single)]
    class SpoolerSort : SpoolerSubsequentInstruction
    {
        public SpoolerSort(SpoolerCreate open) : base(open)
        {
        }
    }
} // eof SOLDATRA.Op.Spooler
