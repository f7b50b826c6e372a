/*
 * Carries a schema definition to the VM. Emit serializes it into a memory stream with
 * SchemaDataWriter and writes the buffered bytes as one data block.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using System.Linq;

namespace SOLDATRA.Op.Schema
{
    [Opcode(OpcodeClass.Variable)]
    class SchemaCreateSchema : SchemaInstruction
    {
        ISchema Schema { get; }

        public SchemaCreateSchema(ISchema schema)
        {
            this.Schema = schema;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The whole schema is buffered first, so the writer receives it as a single data
            // block.
            using (var stream = new System.IO.MemoryStream())
            {
                var wr = new SchemaDataWriter(stream);

                wr.Write(Schema);

                writer.WriteData(stream.ToArray());
            }
        }
    }
} // eof SOLDATRA.Op.Schema
