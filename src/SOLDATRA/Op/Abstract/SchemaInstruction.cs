/*
 * Abstract base that groups schema instructions without adding any state or behaviour.
 */
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Interfaces;
using SOLDATRA.Exceptions;

namespace SOLDATRA.Op.Abstract
{
    internal abstract class SchemaInstruction : Instruction
    {
        protected SchemaInstruction()
        {
        }
    }
}
