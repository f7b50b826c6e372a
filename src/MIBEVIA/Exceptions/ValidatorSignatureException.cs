using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A validator found signatures missing or not valid.
    /// </summary>
    public class ValidatorSignatureException : Exception
    {
        public ValidatorSignatureException(string message, Exception inner = null) : base(message, inner) { }
    }
}
