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
    /// Binary writer of the network wire format: buffers and counts are prefixed with a
    /// variable-length length, timestamps are written as UTC ticks and addresses as their
    /// binary form. NetworkFrameReader reads the same layout back.
    /// </summary>
    public class NetworkFrameWriter : BinaryWriter
    {
        private readonly bool _leaveopen;

        public NetworkFrameWriter(Stream output, bool leaveOpen)
            : this(output, Encoding.UTF8, leaveOpen)
        {
        }

        public NetworkFrameWriter(Stream output, Encoding encoding, bool leaveOpen)
            : base(output, encoding, leaveOpen)
        {
            _leaveopen = leaveOpen;
        }

        /// <summary>
        /// A stream left open is not flushed either: flushing a relay body ends it, and the caller
        /// may write more after this writer (the writer holds no buffered data).
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_leaveopen)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// A null buffer is written as length -1, so it reads back as null rather than empty.
        /// </summary>
        public void WriteBuffer(byte[] buffer)
        {
            if (buffer == null)
            {
                this.WriteVarInt32(-1);
            }
            else
            {
                this.WriteVarInt32(buffer.Length);
                this.Write(buffer);
            }
        }

        public void WriteRecordCount(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), "E3970-01: record count must not be negative.");
            this.WriteVarInt32(count);
        }

        public void WriteTimestamp(DateTime timestamp)
        {
            // Unspecified times (as the default value) are taken as UTC, so they are not shifted.
            this.Write((timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : timestamp).Ticks);
        }

        /// <summary>
        /// The address goes out in its binary form (null as a null buffer).
        /// </summary>
        public void WriteAddress(NetworkAddress address)
        {
            this.WriteBuffer(address?.BAddress);
        }

        public void WriteAddressList(IEnumerable<NetworkAddress> addresses)
        {
            var list = new List<NetworkAddress>(addresses ?? new NetworkAddress[0]);
            this.WriteRecordCount(list.Count);
            foreach (var address in list)
            {
                this.WriteAddress(address);
            }
        }

        /// <summary>
        /// Flags byte (bit 0 name, bit 1 endpoints, bit 2 local), the address, the version, then
        /// the optional fields.
        /// </summary>
        public void WriteAdapterData(AdapterData data)
        {
            int flags = 0;
            flags |= data.NetworkName == null ? 0 : 1;
            flags |= data.PhysicalEndpoints == null ? 0 : 2;
            flags |= data.IsLocal ? 4 : 0;
            this.Write((byte)flags);
            this.WriteAddress(data.AdapterAddress);
            this.WriteVarInt32(data.SoftwareVersion);
            if (0 != (1 & flags)) this.Write(data.NetworkName);
            if (0 != (2 & flags))
            {
                this.WriteRecordCount(data.PhysicalEndpoints.Count);
                foreach (var endpoint in data.PhysicalEndpoints)
                {
                    this.Write(endpoint ?? String.Empty);
                }
            }
        }
    }
}
