/*
 * Completion of a relay write: holds the IAsyncResult, reports true for ShouldDefer, and also
 * records a byte count.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class RelayWriteCompleteEvent : SocketProxyTransferEvent
    {
        public override bool ShouldDefer => true;
        /// <summary>
        /// Set from the constructor argument as given; no range check is made here.
        /// </summary>
        public int Count { get; }

        public RelayWriteCompleteEvent(SocketProxyContext context, IAsyncResult ar, int count) : base(context, ar)
        {
            Count = count;
        }
    }
}
