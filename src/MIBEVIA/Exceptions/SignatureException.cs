using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A signature was not valid.
    /// </summary>
    public class SignatureException : Exception
    {
        public SignatureException(string message, Exception inner = null) : base(message, inner) { }
    }
}
