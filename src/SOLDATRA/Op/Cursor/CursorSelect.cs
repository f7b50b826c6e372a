/*
 * Cursor select that emits its exact flag as a flags byte, 1 or 0, before the cursor's stack
 * index, replacing the base emit that writes only the index.
 */
using System;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    internal class CursorSelect : CursorOperation
    {
        public bool Exact { get; private set; }

        public CursorSelect(CursorOpen cursor, bool exact)
            : base(cursor)
        {
            this.Exact = exact;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteFlags((byte)(Exact ? 1 : 0));
            writer.WriteIndex(this.Cursor.StackIndex);
        }

        /// <summary>
        /// Exact selects are marked "(Exact)" in listings.
        /// </summary>
        protected override string DecorateToString(string result)
            => base.DecorateToString(result) + (Exact ? " (Exact)" : "");
    }
}
