/*
 * An exception that carries only a message, passed straight to the base Exception.
 */
using System;

namespace Common.Exceptions
{
    public class Base32EncodingException : Exception
    {
        public Base32EncodingException(string message) : base(message)
        {
        }
    }
}
