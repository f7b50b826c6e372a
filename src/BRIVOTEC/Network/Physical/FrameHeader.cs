using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Physical
{
    /// <summary>
    /// One frame of a connection: the channel numbers, the flags, the control elements (adapter
    /// data, routing data and acks, relay messages, data acks) and a slice of channel data.
    /// </summary>
    internal class FrameHeader
    {
        /// <summary>
        /// Sender's channel number; zero when the frame belongs to no channel.
        /// </summary>
        public ushort SCN;

        /// <summary>
        /// Receiver's channel number; zero while the sender has not learned it yet.
        /// </summary>
        public ushort RCN;

        public FrameFlags Flags;

        public byte[] Data;
        public int DataOffset;
        public int DataLength;

        /// <summary>
        /// Pooled buffer to give back once the frame has been written.
        /// </summary>
        public byte[] BufferToRelease;

        public List<object> ControlElements { get; } = new List<object>();

        public FrameHeader()
        {
        }

        /// <summary>
        /// Adds a control element; a null element leaves the frame as it is.
        /// </summary>
        public FrameHeader WithControl(object element)
        {
            if (element != null)
            {
                ControlElements.Add(element);
            }
            return this;
        }

        public override string ToString() =>
            GetType().Name + "(" + SCN + "," + RCN + ",0x" + ((int)Flags).ToString("X2") + "," + DataLength + ")";
    }
}
