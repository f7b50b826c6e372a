/*
 * Carries a procedure definition to the VM. Emit serializes it with SchemaDataWriter.WriteToArray
 * and writes the bytes as one data block.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Op.Schema
{
    [Opcode(OpcodeClass.Variable)]
    class SchemaCreateProcedure : SchemaInstruction
    {
        public IProcedure Procedure { get; }

        public SchemaCreateProcedure(IProcedure procedure)
        {
            this.Procedure = procedure;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // Serialized at emit time, so changes to the procedure before emitting are included.
            var data = SchemaDataWriter.WriteToArray(Procedure);
            writer.WriteData(data);
        }
    }
} // eof SOLDATRA.Op.Schema
