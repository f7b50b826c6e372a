/*
 * Base for a logical channel over a channel context. It holds the local and remote channel
 * numbers, the direction, and state that subclasses update: the final-frame flag, the remaining
 * buffer capacity and the bytes received. It also provides a compact diagnostic string and trace
 * logging that runs only when a condition is true.
 */
using Common;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Diagnostics;

namespace BRIVOTEC.Network.Sockets.Abstract
{
    internal abstract class LogicalChannel
    {
        protected IChannelContext Context { get; }

        public LogicalChannel(IChannelContext context, ushort scn, ushort rcn, bool outgoing)
        {
            SCN = scn;
            // RCN has a setter, unlike SCN, so the remote number can be assigned after
            // construction.
            this.RCN = rcn;
            Context = context;
            IsOutgoing = outgoing;
        }

        /// <summary>
        /// Local channel number.
        /// </summary>
        public ushort SCN { get; }

        /// <summary>
        /// Remote channel number.
        /// </summary>
        public ushort RCN { get; set; }

        /// <summary>
        /// Channel direction.
        /// </summary>
        public bool IsOutgoing { get; }

        /// <summary>
        /// Final Frame was sent or received.
        /// </summary>
        public bool IsFinal { get; protected set; }

        /// <summary>
        /// Remaining capacity for data.
        /// </summary>
        public int BufferAvailable { get; protected set; }

        /// <summary>
        /// Total bytes received.
        /// </summary>
        public int BytesReceived { get; protected set; }

        /// <summary>
        /// Example: SCN 3, RCN 7, 256 bytes received, 4096 available and outgoing gives
        /// "Name(3,7,0x000100,0x001000,O)". X6 pads the hex value to at least six digits.
        /// </summary>
        public override string ToString()
            => GetType().Name + "("
                + SCN.ToString() + ","
                + RCN.ToString() + ",0x"
                + BytesReceived.ToString("X6") + ",0x"
                + BufferAvailable.ToString("X6") + ","
                + (IsOutgoing ? "O" : "I") + ")";

        /// <summary>
        /// Logs at highlight severity with this channel's ToString as the header, and only when
        /// condition is true.
        /// </summary>
        protected void Trace(bool condition, string message)
        {
            if (condition)
                Log.Create(LogSeverity.highlight)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .Submit();
        }
    }
}
