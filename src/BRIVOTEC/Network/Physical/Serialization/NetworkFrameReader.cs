using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical.Elements;
using Serialization.OBTANOR;

namespace BRIVOTEC.Network.Physical.Serialization
{
    /// <summary>
    /// Binary reader of the network wire format written by NetworkFrameWriter. Reading past the
    /// end throws EndOfStreamException.
    /// </summary>
    public class NetworkFrameReader : BinaryReader
    {
        /// <summary>
        /// Upper bound of a buffer or record count; larger values are taken as damaged data.
        /// </summary>
        public const int MaximumLength = 0x4000_0000;

        public NetworkFrameReader(Stream input, bool leaveOpen)
            : this(input, Encoding.UTF8, leaveOpen)
        {
        }

        public NetworkFrameReader(Stream input, Encoding encoding, bool leaveOpen)
            : base(input, encoding, leaveOpen)
        {
        }

        public byte[] ReadBuffer()
        {
            int length = this.ReadVarInt32();
            if (length == -1) return null;
            if (length < 0 || MaximumLength < length) throw new InvalidDataException($"E3970-02: buffer length {length} was not valid.");
            byte[] result = this.ReadBytes(length);
            if (result.Length != length) throw new EndOfStreamException("E3970-03: buffer was truncated.");
            return result;
        }

        public int ReadRecordCount()
        {
            int count = this.ReadVarInt32();
            if (count < 0 || MaximumLength < count) throw new InvalidDataException($"E3970-04: record count {count} was not valid.");
            return count;
        }

        public DateTime ReadTimestamp()
        {
            long ticks = this.ReadInt64();
            if (ticks < DateTime.MinValue.Ticks || DateTime.MaxValue.Ticks < ticks) throw new InvalidDataException($"E3970-05: timestamp {ticks} was not valid.");
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// The binary form is resolved through the address manager, so the same address always
        /// reads back as the same instance.
        /// </summary>
        public NetworkAddress ReadAddress()
        {
            byte[] lna = this.ReadBuffer();
            return lna == null ? null : NetworkAddressManager.AM.Load(lna);
        }

        public IEnumerable<NetworkAddress> ReadAddressList()
        {
            int count = this.ReadRecordCount();
            var result = new List<NetworkAddress>(Math.Min(count, 256));
            for (int i = 0; i < count; i++)
            {
                result.Add(this.ReadAddress());
            }
            return result;
        }

        public AdapterData ReadAdapterData()
        {
            var result = new AdapterData();
            int flags = this.ReadByte();
            result.AdapterAddress = this.ReadAddress();
            result.SoftwareVersion = this.ReadVarInt32();
            result.IsLocal = 0 != (4 & flags);
            if (0 != (1 & flags)) result.NetworkName = this.ReadString();
            if (0 != (2 & flags))
            {
                int count = this.ReadRecordCount();
                result.PhysicalEndpoints = new List<string>(Math.Min(count, 256));
                for (int i = 0; i < count; i++)
                {
                    result.PhysicalEndpoints.Add(this.ReadString());
                }
            }
            return result;
        }
    }
}
