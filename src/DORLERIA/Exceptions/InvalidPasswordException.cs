/*
 * Exception for an invalid password; its only constructor takes a message and inner exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class InvalidPasswordException : Exception
{
    public InvalidPasswordException(string message, Exception inner) : base(message, inner)
    {
    }
}
