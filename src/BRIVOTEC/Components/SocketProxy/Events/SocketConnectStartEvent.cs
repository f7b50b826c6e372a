/*
 * Start of a socket connect for one context, with no payload and ShouldDefer left false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketConnectStartEvent : SocketProxyContextEvent
    {
        public SocketConnectStartEvent(SocketProxyContext context) : base(context)
        {
        }
    }
}
