/*
 * Public message-only exception type for an unavailable route.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class RouteUnavailableException : Exception
    {
        public RouteUnavailableException(string message) : base(message) { }
    }
}
