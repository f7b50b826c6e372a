/*
 * Carries an exception for a context; Error holds whatever was passed, and the constructor does
 * not reject null.
 */
using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using System;

namespace BRIVOTEC.Components.SocketProxy.Events
{
    internal class SocketErrorEvent : SocketProxyContextEvent
    {
        public Exception Error { get; }

        public SocketErrorEvent(SocketProxyContext context, Exception error) : base(context)
        {
            Error = error;
        }
    }
}
