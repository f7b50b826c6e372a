using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// An account could not be loaded.
    /// </summary>
    public class AccountLoadingException : Exception
    {
        public AccountLoadingException(string message, Exception inner = null) : base(message, inner) { }
    }
}
