/*
 * An exception that carries only a message, passed straight to the base Exception.
 */
using System;

namespace Common.Exceptions
{
    public class NBEncodingException : Exception
    {
        public NBEncodingException(string message) : base(message)
        {
        }
    }
}
