using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when the protected data of a key store cannot be decrypted (wrong password or damaged store).
    /// </summary>
    public class KeyStoreProtectionException : KeyStoreException
    {
        public KeyStoreProtectionException(string message, Exception inner = null) : base(message, inner) { }
    }
}
