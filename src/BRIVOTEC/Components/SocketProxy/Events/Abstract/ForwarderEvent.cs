/*
 * Event base for forwarder connections that keeps a ForwarderContext-typed Client, while the base
 * class stores the same object only as SocketProxyContext.
 */
using BRIVOTEC.Components.SocketProxy.Events.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events.Abstract
{
    internal abstract class ForwarderEvent : SocketProxyContextEvent
    {
        public ForwarderContext Client { get; }

        public ForwarderEvent(ForwarderContext client) : base(client)
        {
            Client = client;
        }
    }
}
