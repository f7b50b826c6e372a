/*
 * Advances an open cursor and pushes one value, giving a balance of +1. Its encoding is left to
 * the cursor operation base.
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
    class CursorMove : CursorOperation
    {
        public override int Balance => 1;

        public CursorMove(CursorOpen cursor) : base(cursor)
        {
        }
    }
} // eof SOLDATRA.Op.Cursor
