/*
 * Hands out local channel numbers for a connection's logical channels and maps each number to its
 * channel object. New numbers come first from a queue of released ones and otherwise from a
 * counter. Outgoing channels start with remote number 0, which Lookup fills in from the peer's
 * first reply. Release removes a channel and recycles its number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Sockets.Abstract;
using Common;
using BRIVOTEC.Diagnostics;

namespace BRIVOTEC.Network.Sockets
{
    internal class ChannelMap
    {
        private readonly Queue<ushort> _idlechannels;
        private readonly Dictionary<ushort, LogicalChannel> _lmap;
        /// <summary>
        /// The counter starts at 0 and is pre-incremented, so the first fresh number is 1; Release
        /// ignores SCN 0.
        /// </summary>
        private ushort _lastcn; // last channel number.

        public ChannelMap(IChannelContext parent)
        {
            Parent = parent;
            _lmap = new Dictionary<ushort, LogicalChannel>();
            _idlechannels = new Queue<ushort>();
        }

        public string DebugTag;

        protected IChannelContext Parent { get; }

        protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(ConnectorChannelMapTraceFlag));

        public override string ToString() => GetType().Name + "(" + DebugTag + ")";

        private void Trace(bool condition, string message)
        {
            if (condition)
            {
                Log.Create(LogSeverity.pimp).WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }

        public OutgoingLogicalChannel AllocateOutgoing(IMessageSendContext context)
        {
            var cn = AllocateChannelNumber();
            // A remote number of 0 marks the channel as outgoing until Lookup learns the peer's
            // number.
            var channel = new OutgoingLogicalChannel(Parent, cn, 0, context);
            _lmap.Add(cn, channel);
            Trace(ShowVerbose, "M3968-17: channel [" + channel + "] allocated outgoing.");
            return channel;
        }

        public IncomingLogicalChannel AllocateIncoming(ushort rcn)
        {
            var cn = AllocateChannelNumber();
            var channel = new IncomingLogicalChannel(Parent, cn, rcn);
            _lmap.Add(channel.SCN, channel);
            Trace(ShowVerbose, "M3968-18: channel [" + channel + "] allocated incoming.");
            return channel;
        }

        /// <summary>
        /// The map is keyed by local numbers, so rcn is matched against this side's numbers. If the
        /// channel found still has RCN 0, it is an outgoing channel seeing its first reply, and scn
        /// becomes its remote number. Returns null when rcn is not in the map.
        /// </summary>
        public LogicalChannel Lookup(ushort rcn, ushort scn)
        {
            if (_lmap.TryGetValue(rcn, out var logical))
            {
                if (logical.RCN == 0) // if outgoing
                {
                    logical.RCN = scn;
                }
                else
                { // if incoming
                }
            }
            return logical;
        }

        public void Release(LogicalChannel channel)
        {
            // A number goes back to the idle queue only when the entry was really removed, so
            // releasing the same channel twice does not queue its number twice.
            if (channel.SCN != 0)
            {
                if (_lmap.Remove(channel.SCN))
                    _idlechannels.Enqueue(channel.SCN);
            }
            Trace(ShowVerbose, "M3968-16: channel [" + channel + "] released.");
        }

        private ushort AllocateChannelNumber()
        {
            var channel = default(ushort);
            // Released numbers are reused first, in FIFO order. For example, after allocating 1, 2
            // and 3 and releasing 2, the next allocation returns 2 and the one after returns 4.
            if (0 >= _idlechannels.Count)
            {
                channel = ++_lastcn;
            }
            else
            {
                channel = _idlechannels.Dequeue();
            }
            return channel;
        }
    }
}
