/*
 * Public message-only exception type for a closed connection.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException(string message) : base(message) { }
    }
}
