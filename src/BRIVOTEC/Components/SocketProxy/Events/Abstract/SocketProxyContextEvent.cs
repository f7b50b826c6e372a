/*
 * Root of every event here, holding the context the event belongs to plus an overridable deferral
 * flag.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;

namespace BRIVOTEC.Components.SocketProxy.Events.Abstract
{
    internal abstract class SocketProxyContextEvent
    {
        public SocketProxyContext Context { get; }
        /// <summary>
        /// False unless overridden; in this document only the four Relay read and write events
        /// return true.
        /// </summary>
        public virtual bool ShouldDefer => false;

        public SocketProxyContextEvent(SocketProxyContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Returns the runtime class name, e.g. "RelayClosedEvent" for that subclass.
        /// </summary>
        public override string ToString() => GetType().Name;
    }
}
