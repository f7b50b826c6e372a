/*
 * Base for events that finish an asynchronous step, keeping the IAsyncResult passed in as AR for
 * whoever handles the event.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events.Abstract
{
    internal abstract class SocketProxyTransferEvent : SocketProxyContextEvent
    {
        public readonly IAsyncResult AR;

        protected SocketProxyTransferEvent(SocketProxyContext context, IAsyncResult ar) : base(context)
        {
            AR = ar;
        }
    }
}
