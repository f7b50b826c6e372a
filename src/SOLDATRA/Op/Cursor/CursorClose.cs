/*
 * Declares the close opcode for an open cursor. Its encoding and balance come from the cursor
 * operation base, and it also acts as a cursor release.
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
    class CursorClose : CursorOperation, ICursorRelease
    {
        /// <summary>
        /// The cursor this instruction operates on is reported as the allocation this release pairs
        /// with.
        /// </summary>
        ICursorAllocate ICursorRelease.Open => this.Cursor;

        public CursorClose(CursorOpen cursor) : base(cursor)
        {
        }
    }
} // eof SOLDATRA.Op.Cursor
