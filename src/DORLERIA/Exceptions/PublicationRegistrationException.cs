/*
 * Exception for publication registration failures, created without arguments or from a message
 * together with an inner exception.
 */
using System;
using System.Security.Permissions;

namespace DORLERIA.Exceptions;

public class PublicationRegistrationException : Exception
{
    public PublicationRegistrationException()
    {
    }

    public PublicationRegistrationException(string message, Exception inner) : base(message, inner)
    {
    }
}
