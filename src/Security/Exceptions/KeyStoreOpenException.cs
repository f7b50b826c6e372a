/*
 * Public exception whose constructor takes both a message and an inner exception argument.
 */
using System;

namespace Security.Exceptions
{
    public class KeyStoreOpenException : Exception
    {
        public KeyStoreOpenException(string message, Exception inner) : base(message, inner) { }
    }
}
