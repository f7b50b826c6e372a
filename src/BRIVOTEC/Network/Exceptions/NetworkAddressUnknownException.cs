/*
 * Internal message-only exception type for an unknown network address.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    internal class NetworkAddressUnknownException : Exception
    {
        public NetworkAddressUnknownException(string message) : base(message) { }
    }
}
