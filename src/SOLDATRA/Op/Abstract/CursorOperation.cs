/*
 * Base for instructions that act on an open cursor. It holds the CursorOpen the instruction refers
 * to and emits that cursor's stack index as its operand.
 */
using System;
using SOLDATRA.Op.Cursor;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Abstract
{
    internal abstract class CursorOperation : CursorInstruction
    {
        public CursorOpen Cursor { get; private set; }

        public CursorOperation(CursorOpen cursor)
        {
            // A null cursor is rejected here, so later members read Cursor without checking.
            this.Cursor = cursor ?? throw new ArgumentNullException("cursor");
        }

        protected override string DecorateToString(string result)
        {
            return result + "C[" + this.Cursor.Address.ToString("X4") + "]";
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(this.Cursor.StackIndex);
        }
    }
}
