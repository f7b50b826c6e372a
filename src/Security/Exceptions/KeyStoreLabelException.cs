/*
 * Public exception type that forwards a single message argument to Exception.
 */
using System;

namespace Security.Exceptions
{
    public class KeyStoreLabelException : Exception
    {
        public KeyStoreLabelException(string message) : base(message) { }
    }
}
