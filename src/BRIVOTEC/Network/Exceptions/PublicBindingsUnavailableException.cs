/*
 * Public message-only exception type for unavailable public bindings.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class PublicBindingsUnavailableException : Exception
    {
        public PublicBindingsUnavailableException(string message) : base(message) { }
    }
}
