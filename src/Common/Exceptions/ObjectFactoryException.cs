/*
 * An exception with the three usual constructors: no arguments, a message, or a message with an
 * inner exception, each passed to the base Exception.
 */
using System;

namespace Common.Exceptions
{
    public class ObjectFactoryException : Exception
    {
        public ObjectFactoryException()
        {
        }

        public ObjectFactoryException(string message) : base(message)
        {
        }

        public ObjectFactoryException(string message, Exception inner) : base(message, inner)
        {
        }
    }

}
