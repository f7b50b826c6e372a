/*
 * Pushes a null value of UndefinedDataType. Emit writes only that type's id with no payload, and
 * StringValue is null, so ToString shows nothing after the prefix.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.PhysicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Single)]
    public class LoadNull : LoadInstruction
    {
        public override string StringValue => null;

        public LoadNull(): base()
        {
            _dt = new UndefinedDataType();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(_dt.TypeID, false);
        }
    }
} // eof SOLDATRA.Op.Load
