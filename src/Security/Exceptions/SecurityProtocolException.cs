using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when a security protocol message is out of order, malformed or not authentic.
    /// </summary>
    public class SecurityProtocolException : Exception
    {
        public SecurityProtocolException(string message, Exception inner = null) : base(message, inner) { }
    }
}
