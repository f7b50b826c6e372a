using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A service was not enabled for the account.
    /// </summary>
    public class ServiceNotEnabledException : Exception
    {
        public ServiceNotEnabledException(string message, Exception inner = null) : base(message, inner) { }
    }
}
