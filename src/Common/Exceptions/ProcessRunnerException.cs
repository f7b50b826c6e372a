/*
 * An exception that always wraps an inner exception together with a message.
 */
using System;

namespace Common.Exceptions
{
    public class ProcessRunnerException : Exception
    {
        public ProcessRunnerException(string message, Exception innerException) 
            : base(message, innerException)
        {
        }
    }
}
