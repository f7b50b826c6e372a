/*
 * Update instruction on an open cursor; all of its state and its emitting come from
 * CursorOperation.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    internal class CursorUpdate : CursorOperation
    {
        public CursorUpdate(CursorOpen cursor)
            : base(cursor)
        {
        }
    }
}
