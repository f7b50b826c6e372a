/*
 * Relay write request holding a buffer and a count, reporting true for ShouldDefer like the other
 * relay transfer events.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class RelayWriteStartEvent : SocketProxyContextEvent
    {
        /// <summary>
        /// Stores the array reference, not a copy, so changes to the array before handling are seen
        /// here.
        /// </summary>
        public readonly byte[] Buffer;
        public readonly int Count;
        public override bool ShouldDefer => true;

        public RelayWriteStartEvent(SocketProxyContext rc, byte[] buffer, int count) : base(rc)
        {
            Buffer = buffer;
            Count = count;
        }
    }
}
