/*
 * Opens a cursor over a table alias and fixes the index, direction and access flags at
 * construction, taking the access flags from the alias's action. Emit packs the flags into one
 * byte and writes the schema, table and index ids along with the stack index. StackIndex, Slot and
 * Close have public setters and are left for other code to fill in. CursorOperation subclasses
 * read this object's stack index when they emit.
 */
using System;
using SOLDATRA.CodeGeneration;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Cursor;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Variable, false)]
    internal class CursorOpen : CursorInstruction, ICursorAllocate
    {
        public readonly ITableAlias Alias;
        public ITableDefinition Table { get { return Alias.Table; } }

        public IConstraint QueryIndex { get; private set; }

        public int StackIndex { get; set; }

        public bool IsUpdateable { get; private set; }
        public bool IsReverse { get; private set; }
        public bool AllIndexes { get; private set; }

        public CursorClose Close { get; set; }

        public int Slot { get; set; }

        public CursorOpen(ITableAlias table, IConstraint queryindex = null, bool reverse = false)
        {
            Alias = table;
            // Only UPDATE aliases are updateable.
            IsUpdateable = (table.Action == TableAction.UPDATE);
            IsReverse = reverse;
            // With no index given the primary key is used, so new CursorOpen(alias) reads through
            // the primary key.
            QueryIndex = queryindex ?? table.Table.PrimaryKey;
            // DELETE and UPDATE both set AllIndexes, so an UPDATE cursor is both updateable and
            // all-indexes.
            AllIndexes = (
                table.Action == TableAction.DELETE ||
                table.Action == TableAction.UPDATE
            );
        }

        protected override string DecorateToString(string result)
        {
            var uid =
                "<"
                + Table.Schema.ID.ToString()
                + ":"
                + Table.ID.ToString()
                + ":"
                + QueryIndex.IndexNumber.ToString()
                + ">"
                ;
            // The identifier of schema id, table id and index number is padded to 24 characters so
            // listings line up.
            result += uid.PadRight(24);
            result += "[" + Table.Name + "]";
            if (QueryIndex != null)
                result += "[" + QueryIndex.Name + "]";
            if (IsUpdateable)
                result += " updatable";
            if (AllIndexes)
                result += " all-indexes";
            if (IsReverse)
                result += " reverse";
            return result;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // A negative schema ID is rejected here so it is never written into the unsigned field
            // below.
            if (Table.Schema.ID < 0)
                throw new ArgumentException("E4231-13: schema ID required at this stage.");
            VM_CURSOR_FLAGS flags = VM_CURSOR_FLAGS.None;
            if (AllIndexes)
                flags |= VM_CURSOR_FLAGS.AllIndexes;
            if (IsUpdateable)
                flags |= VM_CURSOR_FLAGS.Updateable;
            if (IsReverse)
                flags |= VM_CURSOR_FLAGS.Reverse;
            writer.WriteFlags((byte)flags);
            // The schema, table and index ids are written as unsigned 16-bit values, and the stack
            // index as a signed one.
            var payload = new VM_CURSOR_OPEN()
            {
                SchemaID = (UInt16)Table.Schema.ID,
                TableID = (UInt16)Table.ID,
                IndexNumber = (UInt16)QueryIndex.IndexNumber,
                StackIndex = (Int16)StackIndex,
            };
            writer.WriteOpen(payload);
        }
    }
}
