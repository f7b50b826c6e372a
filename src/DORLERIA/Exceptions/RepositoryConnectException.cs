/*
 * Exception for repository connection failures, built from a message and inner cause.
 */
using System;

namespace DORLERIA.Exceptions;

public class RepositoryConnectException : Exception
{
    public RepositoryConnectException(string message, Exception inner) : base(message, inner)
    {
    }
}
