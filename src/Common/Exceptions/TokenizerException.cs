/*
 * Exception built from a message only; no inner exception can be attached.
 */
using System;

namespace Common.Exceptions
{
    public class TokenizerException : Exception
    {
        public TokenizerException(string message) : base(message)
        {

        }
    }
}
