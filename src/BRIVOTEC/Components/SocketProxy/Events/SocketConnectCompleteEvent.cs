/*
 * Completion of a socket connect carrying its IAsyncResult; ShouldDefer keeps the base default of
 * false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketConnectCompleteEvent : SocketProxyTransferEvent
    {
        public SocketConnectCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
        {
        }
    }
}
