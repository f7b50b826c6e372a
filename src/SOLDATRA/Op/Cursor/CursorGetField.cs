/*
 * Reads one column of the current cursor row and pushes it, giving a balance of +1. Cursor, data
 * class, column and type are encoded by the field operation base.
 */
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Cursor;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Double)]
    class CursorGetField : CursorFieldOperation
    {
        public override int Balance => 1;

        public CursorGetField(CursorOpen cursor, IColumnDefinition column) : base(cursor, column)
        {
        }
    }
} // eof SOLDATRA.Op.Cursor
