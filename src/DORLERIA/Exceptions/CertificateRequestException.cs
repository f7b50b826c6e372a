/*
 * Exception type for certificate request failures, constructed only from a message.
 */
using System;

namespace DORLERIA.Exceptions;

public class CertificateRequestException : Exception
{
    public CertificateRequestException(string message) : base(message)
    {
    }
}
