/*
 * Drops a table. It identifies the table by its schema id and table id, written through the
 * cursor-open record format.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.Op.Schema
{
    [Opcode(OpcodeClass.Variable)]
    class SchemaDropTable : SchemaInstruction
    {
        public ITableDefinition Table { get; }

        public SchemaDropTable(ITableDefinition table) : base()
        {
            this.Table = table;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // Both ids are narrowed to 16 bits by the UInt16 casts.
            var op = new VM_CURSOR_OPEN()
            {
                SchemaID = (UInt16)this.Table.Schema.ID,
                TableID = (UInt16)this.Table.ID,
            };

            writer.WriteOpen(op);
        }
    }
} // eof SOLDATRA.Op.Schema
