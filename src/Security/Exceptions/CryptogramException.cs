/*
 * A public, message-only exception with no inner exception or extra data.
 */
using System;

namespace Security.Exceptions
{
    public class CryptogramException : Exception
    {
        public CryptogramException(string message) : base(message) { }
    }
}
