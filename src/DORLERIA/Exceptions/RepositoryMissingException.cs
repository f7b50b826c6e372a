/*
 * Exception for a missing repository, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class RepositoryMissingException : Exception
{
    public RepositoryMissingException(string message) : base(message)
    {
    }
}
