/*
 * Completion of a relay read carrying its IAsyncResult; unlike SocketReadCompleteEvent, it
 * overrides ShouldDefer to true.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class RelayReadCompleteEvent : SocketProxyTransferEvent
    {
        public override bool ShouldDefer => true;

        public RelayReadCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
        {
        }
    }
}
