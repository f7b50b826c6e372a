/*
 * Completion of a socket read carrying its IAsyncResult; unlike its relay counterpart, ShouldDefer
 * stays false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketReadCompleteEvent : SocketProxyTransferEvent
    {
        public SocketReadCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
        {
        }
    }
}
