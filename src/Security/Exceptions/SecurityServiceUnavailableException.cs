using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when a service provider does not offer a security service that is required.
    /// </summary>
    public class SecurityServiceUnavailableException : Exception
    {
        public SecurityServiceUnavailableException(string message, Exception inner = null) : base(message, inner) { }
    }
}
