using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A validator refused a block it was given.
    /// </summary>
    public class ValidatorArgumentException : Exception
    {
        public ValidatorArgumentException(string message, Exception inner = null) : base(message, inner) { }
    }
}
