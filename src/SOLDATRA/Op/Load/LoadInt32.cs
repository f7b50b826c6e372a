/*
 * Pushes a constant 32-bit integer typed INT. The encoding depends on the writer in use.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadInt32 : LoadInstruction
    {
        private int _ival;

        public override string StringValue => _ival.ToString();

        public LoadInt32(Int32 ival)
        {
            _dt = new INT();
            _ival = ival;
        }

        public override void Emit(IInstructionWriter writer)
        {
            var nb = writer as IInstructionWriterNB;

            // The variable-length writer gets the bare value with no type header. Other writers
            // get an INT type header and then the value through WriteInt32.
            if (nb != null)
            {
                nb.WriteVarInteger(_ival);
            }
            else
            {
                writer.WriteType(DataTypeIdentifier.INT, false);
                WriteInt32(writer, _ival);
            }
        }
    }
} // eof SOLDATRA.Op.Load
