using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A validator check of an amount or block failed.
    /// </summary>
    public class ValidatorCheckException : Exception
    {
        public ValidatorCheckException(string message, Exception inner = null) : base(message, inner) { }
    }
}
