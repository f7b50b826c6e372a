/*
 * Internal exception with a message and an optional inner exception, null by default.
 */
using System;

namespace Security.Exceptions
{
    internal class KeyStoreFormatException : Exception
    {
        public KeyStoreFormatException(string message, Exception inner = null) : base(message, inner) { }
    }
}
