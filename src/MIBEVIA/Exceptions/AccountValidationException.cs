using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// An account's ledger did not validate.
    /// </summary>
    public class AccountValidationException : Exception
    {
        public AccountValidationException(string message, Exception inner = null) : base(message, inner) { }
    }
}
