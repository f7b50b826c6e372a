/*
 * Receiving side of a logical channel. It copies incoming data to every attached relay message
 * body and takes its flow-control window from the smallest free buffer among them. WriteAck turns
 * that window into a DataAck, or marks an ack as pending when there is no room. Once a body
 * reports free buffer space again, the context's OnBufferAvailable is called with this channel.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Sockets.Abstract;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Sockets
{
    internal class IncomingLogicalChannel : LogicalChannel
    {
        private List<RelayMessage> _messages;

        /// <summary>
        /// Tracks which messages already have a buffer-available handler, so each one is subscribed
        /// at most once.
        /// </summary>
        private HashSet<RelayMessage> _subscribed;

        public bool IsAckPending { get; private set; }

        public bool IsClosed { get; set; }

        protected IEnumerable<RelayMessage> Messages => _messages;

        public IncomingLogicalChannel(IChannelContext context, ushort scn, ushort rcn) : base(context, scn, rcn, false)
        {
            _messages = new List<RelayMessage>();
        }

        public void MessageAdd(RelayMessage relay)
        {
            _messages.Add(relay);
            UpdateBufferAvailable();
        }

        public void WriteData(byte[] data, int offset, int length)
        {
            // Every body gets the same bytes, while BytesReceived counts them once.
            foreach (var message in Messages)
            {
                message.Body.NetworkWrite(data, offset, length);
            }
            BytesReceived += length;
            UpdateBufferAvailable();
        }

        public DataAck WriteAck() // produce ack or null
        {
            var available = UpdateBufferAvailable();
            DataAck ack;
            // Once WriteFinal has run, no ack is produced and nothing is left pending.
            if (IsFinal) // final is implicit ack..
            {
                IsAckPending = false;
                ack = null;
            }
            else if (0 < available)
            {
                IsAckPending = false;
                ack = new DataAck(available);
            }
            else
            {
                Trace(false, "M3976-16: buffer full, set ack pending.");
                IsAckPending = true;
                ack = null;
            }
            return ack;
        }

        public void WriteFinal()
        {
            foreach (var message in Messages)
            {
                message.Body.Flush();
            }
            IsFinal = true;
        }

        private int UpdateBufferAvailable()
        {
            // The slowest body decides, e.g. bodies with 4096 and 512 bytes free give 512. At
            // least one message must be added first, because Min throws on an empty sequence.
            BufferAvailable = Messages.Min((m) => m.Body.BufferAvailable);
            if (BufferAvailable == 0)
            {
                SubscribeDataAvailable();
            }
            return BufferAvailable;
        }

        private void SubscribeDataAvailable()
        {
            // Subscribing happens only when availability drops to zero, and it may run many times;
            // the set keeps each message's handler from being attached twice.
            _subscribed = _subscribed ?? new HashSet<RelayMessage>();
            foreach (var message in Messages)
            {
                if (_subscribed.Add(message))
                {
                    message.Body.OnBufferAvailable += (sender, args) =>
                    {
                        Context.OnBufferAvailable(this);
                    };
                }
            }
        }
    }
}
