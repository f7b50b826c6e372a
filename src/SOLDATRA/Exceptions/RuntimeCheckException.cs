/*
 * Internal plain exception with a message only, carrying no status.
 */
using System;

namespace SOLDATRA.Exceptions
{
    internal class RuntimeCheckException : Exception
    {
        public RuntimeCheckException(string message)
            : base(message)
        {
        }
    }
}
