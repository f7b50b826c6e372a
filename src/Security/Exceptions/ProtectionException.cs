using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown when protected data fails its authentication or a protection lacks its key.
    /// </summary>
    public class ProtectionException : Exception
    {
        public ProtectionException(string message, Exception inner = null) : base(message, inner) { }
    }
}
