/*
 * A public exception type that only passes its message to Exception.
 */
using System;

namespace Security.Exceptions
{
    public class CertificateElementMissingException : Exception
    {
        public CertificateElementMissingException(string message) : base(message) { }
    }
}
