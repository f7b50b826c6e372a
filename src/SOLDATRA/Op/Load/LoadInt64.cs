/*
 * Pushes a constant 64-bit integer typed BIGINT. It writes the type header and then the value
 * through WriteInt64.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadInt64 : LoadInstruction
    {
        private Int64 _lval;

        public override string StringValue => _lval.ToString();

        public LoadInt64(Int64 lval)
        {
            _dt = new BIGINT();
            _lval = lval;
        }
        
        public override void Emit(IInstructionWriter writer)
        {
            // The type id comes from _dt, which the constructor sets to BIGINT.
            writer.WriteType(_dt.TypeID, false);
            WriteInt64(writer, _lval);
        }
    }
} // eof SOLDATRA.Op.Load
