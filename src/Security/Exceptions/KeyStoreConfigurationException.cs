/*
 * Internal exception with only a message, not visible outside this assembly.
 */
using System;

namespace Security.Exceptions
{
    internal class KeyStoreConfigurationException : Exception
    {
        public KeyStoreConfigurationException(string message) : base(message) { }
    }
}
