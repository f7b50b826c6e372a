/*
 * Requests a relay read for a context; it holds no buffer of its own and reports true for
 * ShouldDefer.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class RelayReadStartEvent : SocketProxyContextEvent
    {
        public override bool ShouldDefer => true;

        public RelayReadStartEvent(SocketProxyContext context) : base(context)
        {
        }
    }
}
