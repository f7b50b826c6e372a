/*
 * Exception for an invalid host response, created bare or with a message.
 */
using System;

namespace DORLERIA.Exceptions;

public class InvalidHostResponseException : Exception
{
    public InvalidHostResponseException()
    {
    }
    public InvalidHostResponseException(string message) : base(message)
    {
    }
}
