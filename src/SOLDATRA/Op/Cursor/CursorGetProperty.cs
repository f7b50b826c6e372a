/*
 * Pushes one property of an open cursor, giving a balance of +1. The chosen property is written
 * ahead of the cursor operand and shown in ToString.
 */
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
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
    class CursorGetProperty : CursorOperation
    {
        public override int Balance => 1;

        public CursorProperty Property { get; }

        public CursorGetProperty(CursorOpen cursor, CursorProperty propertyid) : base(cursor)
        {
            this.Property = propertyid;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + " (" + Property.ToString() + ")";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The property byte goes out as flags before the base encoding, so it precedes the
            // cursor operand in the stream.
            writer.WriteFlags((byte)Property);

            base.Emit(writer);
        }
    }
} // eof SOLDATRA.Op.Cursor
