/*
 * Plain parser exception with a message and optional inner cause, carrying no status.
 */
using System;

namespace SOLDATRA.Exceptions
{
    public class ParserException : Exception
    {
        public ParserException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
