/*
 * Exception built from a message only; no inner exception can be attached.
 */
using System;

namespace Common.Exceptions
{
    public class TypeResolverException : Exception
    {
        public TypeResolverException(string message) : base(message)
        {

        }
    }
}
