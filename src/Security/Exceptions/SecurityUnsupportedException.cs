using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when an algorithm or format is not supported.
    /// </summary>
    public class SecurityUnsupportedException : Exception
    {
        public SecurityUnsupportedException(string message, Exception inner = null) : base(message, inner) { }
    }
}
