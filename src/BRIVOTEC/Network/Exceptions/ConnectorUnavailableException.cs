/*
 * Internal message-only exception type for an unavailable connector.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    internal class ConnectorUnavailableException : Exception
    {
        public ConnectorUnavailableException(string message) : base(message) { }
    }
}
