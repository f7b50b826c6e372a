/*
 * Internal message-only exception type for a connector loopback case.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    internal class ConnectorLoopbackException : Exception
    {
        public ConnectorLoopbackException(
            string message) : base(message) { }
    }
}
