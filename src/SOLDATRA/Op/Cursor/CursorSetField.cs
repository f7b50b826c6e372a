/*
 * Sets a column through a cursor and consumes one stack entry, hence Balance -1; the data class
 * given to the constructor is stored on the base.
 */
using System;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Double, false)]
    internal class CursorSetField : CursorFieldOperation
    {
        public override int Balance { get { return -1; } }

        public CursorSetField(
            CursorOpen cursor,
            IColumnDefinition column,
            CursorDataClass cls)
            : base(cursor, column)
        {
            DataClass = cls;
        }
    }
}
