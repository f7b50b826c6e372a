using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
    [Opcode(OpcodeClass.Single)]
    internal class Print : Instruction
    {
        /// <summary>
        /// Consumes the top stack value.
        /// </summary>
        public override int Balance
        {
            get { return -1; }
        }

        public Print() :
            base()
        {
            // nothing
        }
    }
}
