/*
 * Abstract base for network messages, carrying sender, recipient, timestamps, hop count and
 * authentication bytes. A message is a request while RequestTimestamp keeps its default value, and
 * a response otherwise.
 */
using System;
using BRIVOTEC.Network;

namespace BRIVOTEC.Network
{
    public abstract class Message
    {
        public NetworkAddress Sender;

        public NetworkAddress Recipient;

        public DateTime Timestamp;

        public DateTime RequestTimestamp;

        public int Hop;

        public byte[] AuthenticationData;

        public bool IsRequest => default(DateTime) == RequestTimestamp;
        public bool IsResponse => !IsRequest;

        public override string ToString() =>
            GetType().Name + "(" + Sender?.ToString() + "," + Recipient?.ToString() + ")";

        protected Message()
        { }
    }
}
