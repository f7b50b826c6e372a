/*
 * Exception for repository access failures, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class RepositoryAccessException : Exception
{
    public RepositoryAccessException(string message) : base(message)
    {
    }
}
