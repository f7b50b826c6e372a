/*
 * Pushes a constant DATETIME. The value is written as a 64-bit count of ticks since the DATETIME
 * epoch.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    class LoadDateTime : LoadInstruction
    {
        private DateTime _time;

        public override string StringValue => _time.ToString();

        public LoadDateTime(DateTime time)
        {
            _dt = new DATETIME();
            _time = time;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataTypeIdentifier.DATETIME, false);

            var ticks = 0L;
            // Times before the epoch are clamped to zero ticks. A time 10 ticks after the epoch
            // writes 10.
            if (_time.Ticks >= DATETIME.EpochTicks)
            {
                ticks = (_time.Ticks - DATETIME.EpochTicks);
            }

            WriteInt64(writer, ticks);
        }
    }
} // eof SOLDATRA.Op.Load
