/*
 * Start of a socket read for one context, with no buffer and ShouldDefer left false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketReadStartEvent : SocketProxyContextEvent
    {
        public SocketReadStartEvent(SocketProxyContext context) : base(context)
        {
        }
    }
}
