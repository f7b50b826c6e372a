/*
 * Message-only public exception, thrown by GetCertificateClass for malformed class constraints.
 */
using System;
namespace Security.Exceptions
{
    public class CertificateFormatException : Exception
    {
        public CertificateFormatException(string message) : base(message) { }
    }
}
