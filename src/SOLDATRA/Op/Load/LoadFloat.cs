/*
 * Pushes a constant double, typed FLOAT. Its raw 8 bytes follow a FLOAT type header.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.PhysicalSchema;
using System;
using System.Text;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadFloat : LoadInstruction
    {
        private double FloatValue { get; }
        public override string StringValue => FloatValue.ToString();

        public LoadFloat(double f)
        {
            _dt = new FLOAT();
            this.FloatValue = f;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataTypeIdentifier.FLOAT, false);
            // BitConverter yields the bytes in the machine's byte order, and they are written
            // unchanged.
            writer.WriteData(BitConverter.GetBytes(this.FloatValue));
        }
    }
} // eof SOLDATRA.Op.Load
