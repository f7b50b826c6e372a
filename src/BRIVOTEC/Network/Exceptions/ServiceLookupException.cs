/*
 * Public message-only exception type for failed service lookups.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class ServiceLookupException : Exception
    {
        public ServiceLookupException(string message) : base(message) { }
    }
}
