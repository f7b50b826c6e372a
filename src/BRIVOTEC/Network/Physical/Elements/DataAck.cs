/*
 * Acknowledgement that reports the free receive buffer size, clamped to fit in 16 bits.
 */
using System;

namespace BRIVOTEC.Network.Physical.Elements
{
    class DataAck
    {
        public ushort BufferAvailable { get; }

        public DataAck(int bytesavailable)
        {
            // Values from 65535 up become UInt16.MaxValue, so 70000 is sent as 0xFFFF.
            BufferAvailable = bytesavailable < UInt16.MaxValue ? (ushort)bytesavailable : UInt16.MaxValue;
        }

        public override string ToString() => GetType().Name + "(0x" + BufferAvailable.ToString("X4") + ")";
    }
}
