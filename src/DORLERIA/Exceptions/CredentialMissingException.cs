/*
 * Exception for a missing credential, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class CredentialMissingException : Exception
{
    public CredentialMissingException(string message) : base(message)
    {
    }
}
