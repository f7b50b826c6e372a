/*
 * Exception for a missing certificate, created bare or with a message only.
 */
using System;

namespace DORLERIA.Exceptions;

public class CertificateMissingException : Exception
{
    public CertificateMissingException()
    {
    }

    public CertificateMissingException(string message) : base(message)
    {
    }
}
