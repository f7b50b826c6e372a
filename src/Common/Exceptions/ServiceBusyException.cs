/*
 * Exception passing its message and optional inner exception straight to Exception.
 */
using System;

namespace Common.Exceptions
{
    public class ServiceBusyException : Exception
    {
        public ServiceBusyException(string message, Exception inner = null) : base(message, inner)
        {

        }
    }

}
