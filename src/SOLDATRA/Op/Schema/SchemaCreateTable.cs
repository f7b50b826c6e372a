/*
 * Carries a table definition to the VM. Emit serializes the definition into a memory stream with
 * SchemaDataWriter and writes the result as one data block.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using System.IO;
using System.Linq;

namespace SOLDATRA.Op.Schema
{
    [Opcode(OpcodeClass.Variable)]
    class SchemaCreateTable : SchemaInstruction
    {
        private ITableDefinition Definition { get; }

        public SchemaCreateTable(ITableDefinition definition) : base()
        {
            this.Definition = definition;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The stream is disposed after its contents are copied out by ToArray, so the emitted
            // array stays valid.
            using (var stream = new MemoryStream())
            {
                var wr = new SchemaDataWriter(stream);

                wr.Write(this.Definition);
                writer.WriteData(stream.ToArray());
            }
        }
    }
} // eof SOLDATRA.Op.Schema
