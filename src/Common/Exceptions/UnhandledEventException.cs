/*
 * Exception built from a message only; no inner exception can be attached.
 */
using System;

namespace Common.Exceptions
{
    public class UnhandledEventException : Exception
    {
        public UnhandledEventException(string message) : base(message)
        {

        }
    }
}
