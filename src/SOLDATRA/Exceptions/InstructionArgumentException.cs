/*
 * Client error fixed to E_INSTRUCTION_ARGUMENT, carrying only the given message text.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class InstructionArgumentException : ClientException
    {
        public InstructionArgumentException(string msg)
            : base(DB_STATUS.E_INSTRUCTION_ARGUMENT, msg)
        {
        }
    }
}
