/*
 * Public message-only exception type for service publication errors.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class ServicePublicationException : Exception
    {
        public ServicePublicationException(string message) : base(message) { }
    }
}
