using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when a key store catalog cannot be written.
    /// </summary>
    public class KeyStoreWritingException : KeyStoreException
    {
        public KeyStoreWritingException(string message, Exception inner = null) : base(message, inner) { }
    }
}
