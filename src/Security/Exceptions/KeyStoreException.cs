/*
 * Abstract base taking a message and an optional inner exception; PrivateKeyUnavailableException
 * derives from it and always passes null as the inner exception.
 */
using System;

namespace Security.Exceptions
{
    public abstract class KeyStoreException : Exception
    {
        public KeyStoreException(string message, Exception inner = null) : base(message, inner) { }
    }
    public class PrivateKeyUnavailableException : KeyStoreException
    {
        public PrivateKeyUnavailableException(string message) : base(message, null) { }
    }
}
