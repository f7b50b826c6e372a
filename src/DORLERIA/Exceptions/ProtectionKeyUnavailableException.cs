/*
 * Exception for an unavailable protection key, constructed only from a message.
 */
using System;

namespace DORLERIA.Exceptions;

public class ProtectionKeyUnavailableException : Exception
{
    public ProtectionKeyUnavailableException(string message) : base(message)
    {
    }
}
