/*
 * Internal message-only exception type for a broadcast that is not allowed.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    internal class NetworkBroadcastNotAllowedException : Exception
    {
        public NetworkBroadcastNotAllowedException(string message) : base(message) { }
    }
}
