/*
 * Plain exception with a message and an optional inner cause, carrying no status.
 */
using System;

namespace SOLDATRA.Exceptions
{
    public class DatabaseLibraryUnavailableException : Exception
    {
        public DatabaseLibraryUnavailableException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
