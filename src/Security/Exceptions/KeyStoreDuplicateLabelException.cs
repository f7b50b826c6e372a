/*
 * Public exception whose single constructor accepts only a message string.
 */
using System;

namespace Security.Exceptions
{
    public class KeyStoreDuplicateLabelException : Exception
    {
        public KeyStoreDuplicateLabelException(string message) : base(message) { }
    }
}
