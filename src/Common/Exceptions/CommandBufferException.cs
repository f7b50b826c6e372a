/*
 * An exception that carries only a message, passed straight to the base Exception.
 */
using System;

namespace Common.Exceptions
{
    public class CommandBufferException : Exception
    {
        public CommandBufferException(string message) : base(message)
        {
        }
    }
}
