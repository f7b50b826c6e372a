/*
 * Exception for manifest registration failures, created either without arguments or with a message
 * only.
 */
using System;
using System.Security.Permissions;

namespace DORLERIA.Exceptions;

public class ManifestRegistrationException : Exception
{
    public ManifestRegistrationException()
    {
    }

    public ManifestRegistrationException(string message) : base(message)
    {
    }
}
