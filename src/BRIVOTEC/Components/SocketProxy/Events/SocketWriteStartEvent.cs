/*
 * Socket write request holding a buffer and a count, with ShouldDefer left false, unlike
 * RelayWriteStartEvent.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketWriteStartEvent : SocketProxyContextEvent
    {
        /// <summary>
        /// Holds the array reference, not a copy.
        /// </summary>
        public readonly byte[] Buffer;
        public readonly int Count;

        public SocketWriteStartEvent(SocketProxyContext rc, byte[] buffer, int count) : base(rc)
        {
            Buffer = buffer;
            Count = count;
        }
    }
}
