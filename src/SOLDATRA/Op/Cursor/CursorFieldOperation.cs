/*
 * Shared base for cursor opcodes that address one column of an open cursor. Emit writes the
 * cursor's stack slot, the data class, the column id and the column's type id. When the writer
 * supports variable-length integers it writes four of them. Otherwise it writes a flags byte, an
 * index and a 4-byte data block.
 */
using Common;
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
    abstract class CursorFieldOperation : CursorOperation
    {
        public IColumnDefinition Column { get; }
        /// <summary>
        /// Left at the enum's default unless a derived class sets it, and emitted as is in both
        /// encodings.
        /// </summary>
        public CursorDataClass DataClass { get; protected set; }

        public CursorFieldOperation(CursorOpen cursor, IColumnDefinition column) : base(cursor)
        {
            this.Column = column ?? throw new ArgumentNullException();
        }

        public override void Emit(IInstructionWriter writer)
        {
            var nb = writer as IInstructionWriterNB;

            if (nb != null)
            {
                // The stack index is written negated in this encoding, so slot 3 goes out as -3.
                nb.WriteVarInteger(-this.Cursor.StackIndex);
                nb.WriteVarInteger((int)DataClass);
                nb.WriteVarInteger(Column.ColumnId);
                nb.WriteVarInteger((int)Column.DataType.TypeID);
            }
            else
            {
                writer.WriteFlags((byte)DataClass);
                writer.WriteIndex(this.Cursor.StackIndex);

                // Layout is the column id low byte, then the high byte, then the low byte of the
                // type id, and a fourth byte left zero. For example, column 300 gives 0x2C, 0x01.
                var wrc = new byte[4];

                UInt16 colid = (UInt16)Column.ColumnId;
                wrc[0] = (byte)(colid << 0);
                wrc[1] = (byte)(colid >> 8);

                byte dtid = (byte)(UInt16)Column.DataType.TypeID;
                wrc[2] = dtid;

                writer.WriteData(wrc);
            }
        }

        protected override string DecorateToString(string result)
        {
            var colname = Column.Table.Name.SQLIDQuote() + "." + Column.Name.SQLIDQuote();
            return base.DecorateToString(result) + " " + Column.ColumnId.ToString() + " " + colname + " (" + DataClass.ToString() + ")";
        }
    }
} // eof SOLDATRA.Op.Cursor
