using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when a signature or certificate does not validate.
    /// </summary>
    public class SecurityValidationException : Exception
    {
        public SecurityValidationException(string message, Exception inner = null) : base(message, inner) { }
    }
}
