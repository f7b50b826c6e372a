/*
 * Signals the start of a relay connect; only the context is carried, and ShouldDefer stays false.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class RelayConnectStartEvent : SocketProxyContextEvent
    {
        public RelayConnectStartEvent(SocketProxyContext context) : base(context)
        {
        }
    }
}
