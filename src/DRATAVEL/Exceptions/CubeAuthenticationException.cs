using System;

namespace DRATAVEL.Exceptions
{    
    /// <summary>
    /// Exception thrown while attempting to authenticate a peer application.
    /// </summary>
    [Serializable]
    public class CubeAuthenticationException : Exception
    {
        /// <summary>
        /// Two overloads so callers can attach an underlying cause when authentication fails.
        /// </summary>
        public CubeAuthenticationException(string message) : base(message) { }
        public CubeAuthenticationException(string message, Exception inner) : base(message, inner) { }
    }
}
