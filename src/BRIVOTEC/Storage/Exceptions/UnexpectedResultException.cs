/*
 * Exception type that carries only a message and adds nothing beyond its base.
 */
using System;

namespace BRIVOTEC.Storage.Exceptions
{
    public class UnexpectedResultException : Exception
    {
        public UnexpectedResultException(String message) : base(message)
        {
        }
    }
}
