/*
 * Public message-only exception type for a missing required network address.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class NetworkAddressRequiredException : Exception
    {
        public NetworkAddressRequiredException(string message) : base(message) { }
    }
}
