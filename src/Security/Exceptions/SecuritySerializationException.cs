using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when protected or serialized security data is malformed.
    /// </summary>
    public class SecuritySerializationException : Exception
    {
        public SecuritySerializationException(string message, Exception inner = null) : base(message, inner) { }
    }
}
