/*
 * Marks a relay close for one context; it carries nothing but that context and keeps ShouldDefer
 * false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class RelayClosedEvent : SocketProxyContextEvent
    {
        public RelayClosedEvent(SocketProxyContext context) : base(context)
        {
        }
    }
}
