/*
 * Inserts through an open cursor. A data class, by default Insert, is carried as an extra flags
 * byte.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Single)]
    class CursorInsert : CursorOperation
    {
        public CursorDataClass DataClass {get;}
        public CursorInsert(CursorOpen cursor, CursorDataClass cls = CursorDataClass.Insert ) :
            base(cursor)
        {
            this.DataClass = cls;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // Flags are written before calling the base, so the data class precedes the cursor
            // operand.
            writer.WriteFlags((byte)DataClass);
            base.Emit(writer);
        }
    }
} // eof SOLDATRA.Op.Cursor
