/*
 * Exception for certificate trust failures; the inner exception is optional and defaults to null.
 */
using System;

namespace DORLERIA.Exceptions;

public class CertificateTrustException : Exception
{
    public CertificateTrustException()
    {
    }

    public CertificateTrustException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
