/*
 * Message-only exception type for authentication errors.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }
}
