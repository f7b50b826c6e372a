/*
 * Exception for a rejected certificate; its message constructor also takes the underlying cause
 * exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class CertificateRejectedException : Exception
{
    public CertificateRejectedException()
    {
    }

    public CertificateRejectedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
