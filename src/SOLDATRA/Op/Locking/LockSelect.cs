/*
 * Carries a set of lock requests as one data block. The requests are copied at construction, and
 * LockRequestWriter encodes them lazily on the first read of Data. Emit writes that cached block,
 * and DecodeData reads it back four bytes per entry for display.
 */
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLDATRA.Op.Locking
{
    [Opcode(OpcodeClass.Variable, false)]
    class LockSelect : Instruction
    {
        public List<ILockRequest> Requested { get; }

        private readonly Lazy<byte[]> _data;

        public byte[] Data => _data.Value;

        public LockSelect(IEnumerable<ILockRequest> request) : base()
        {
            this.Requested = request.ToList();
            // Encoding is deferred until Data is first read and then cached. Edits to Requested
            // after that point are not reflected in what is emitted.
            _data = new Lazy<byte[]>(() => ValidateData(Requested));
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Requested.ToSeparatorList();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteData(Data);
        }

        private byte[] ValidateData(IEnumerable<ILockRequest> requested)
        {
            return LockRequestWriter.Encode(requested);
        }

        private string DecodeData()
        {
            var result = new StringBuilder();

            // Steps four bytes per request, reading the lock type from byte 0 and the mode from
            // byte 1. For example, 8 bytes give two entries.
            for (var i = 0; i < Data.Length; i += 4)
            {
                // Each enum name passes through TrimPrefix with "Lock" and is upper-cased before
                // being joined with spaces.
                var resource = ((LOCK_TYPE)Data[i]).ToString()?.TrimPrefix("Lock").ToUpper();
                var mode = ((LOCK_MODE)Data[i + 1]).ToString()?.TrimPrefix("Lock").ToUpper();

                if (0 < result.Length) result.Append(" ");
                result.Append(resource + " " + mode);
            }

            return result.ToString();
        }
    }
} // eof SOLDATRA.Op.Locking
