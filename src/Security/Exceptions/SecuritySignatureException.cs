using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when signature parameters are invalid.
    /// </summary>
    public class SecuritySignatureException : Exception
    {
        public SecuritySignatureException(string message, Exception inner = null) : base(message, inner) { }
    }
}
