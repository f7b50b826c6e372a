using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when a key of the store lacks its private part.
    /// </summary>
    public class KeyStorePrivateKeyException : KeyStoreException
    {
        public KeyStorePrivateKeyException(string message, Exception inner = null) : base(message, inner) { }
    }
}
