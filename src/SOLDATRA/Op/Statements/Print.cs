using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Statements
{
    /// <summary>
    /// Sent Single-class; the library answers it Variable-class, the value's type in the flags and
    /// the bare value as data, none for NULL (VmCodeReader, Engine04IO.OnPrintOutputReceived).
    /// </summary>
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
