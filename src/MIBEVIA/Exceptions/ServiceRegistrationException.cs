using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A service registration with the scheme failed.
    /// </summary>
    public class ServiceRegistrationException : Exception
    {
        public ServiceRegistrationException(string message, Exception inner = null) : base(message, inner) { }
    }
}
