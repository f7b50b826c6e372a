/*
 * Exception for an invalid user name, created bare or with a message and inner cause.
 */
using System;

namespace DORLERIA.Exceptions;


public class InvalidUserNameException : Exception
{
    public InvalidUserNameException()
    {
    }

    public InvalidUserNameException(string message, Exception inner) : base(message, inner)
    {
    }
}
