/*
 * Pushes a constant byte array, typed BINARY unless another type is given. Emit writes a type
 * header carrying the IsCommandData flag, followed by the raw bytes.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadBinary : LoadInstruction
    {
        private byte[] BinaryValue { get; }

        public override string StringValue => "(binary data)";

        public LoadBinary(byte[] bval)
        {
            _dt = DataTypeFactory.Create(DataTypeIdentifier.BINARY);
            this.BinaryValue = bval;
        }

        /// <summary>
        /// Chains to the byte-array constructor first, then replaces its default BINARY type with
        /// the given one.
        /// </summary>
        public LoadBinary(DataType dt, byte[] bval) : this(bval)
        {
            _dt = dt;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataType.TypeID, this.IsCommandData);
            writer.WriteData(this.BinaryValue);
        }
    }
} // eof SOLDATRA.Op.Load
