/*
 * Public message-only exception type for service name errors.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class ServiceNameException : Exception
    {
        public ServiceNameException(string message) : base(message) { }
    }
}
