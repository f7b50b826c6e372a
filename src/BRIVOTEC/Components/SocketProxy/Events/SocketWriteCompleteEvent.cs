/*
 * Completion of a socket write with its IAsyncResult; unlike RelayWriteCompleteEvent it holds no
 * count and is not deferred.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketWriteCompleteEvent : SocketProxyTransferEvent
    {
        public SocketWriteCompleteEvent(SocketProxyContext context, IAsyncResult ar) : base(context, ar)
        {
        }
    }
}
