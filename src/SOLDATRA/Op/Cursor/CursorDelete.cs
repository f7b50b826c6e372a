/*
 * Declares the delete opcode for an open cursor. It overrides nothing, so the cursor operation
 * base supplies its operands and stack balance.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Cursor;
using SOLDATRA.PhysicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Single)]
    class CursorDelete : CursorOperation
    {
        public CursorDelete(CursorOpen cursor) : base(cursor)
        {
        }
    }
} // eof SOLDATRA.Op.Cursor
