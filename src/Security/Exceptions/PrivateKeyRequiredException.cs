using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when an operation needs a private key that is not at hand.
    /// </summary>
    public class PrivateKeyRequiredException : Exception
    {
        public PrivateKeyRequiredException(string message, Exception inner = null) : base(message, inner) { }
    }
}
