/*
 * Exception for a certificate that cannot be resolved, built from a message with or without an
 * inner cause.
 */
using System;

namespace DORLERIA.Exceptions;

public class CertificateUnresolvedException : Exception
{
    public CertificateUnresolvedException(string message) : base(message)
    {
    }

    public CertificateUnresolvedException(string message, Exception inner) : base(message, inner)
    {
    }
}
