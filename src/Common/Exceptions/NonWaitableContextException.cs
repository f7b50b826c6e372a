/*
 * An exception that carries only a message, passed straight to the base Exception.
 */
using System;

namespace Common.Exceptions
{
    public class NonWaitableContextException : Exception
    {
        public NonWaitableContextException(string message) : base(message)
        {
        }
    }
}
