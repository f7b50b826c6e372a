/*
 * Exception signalling that a repository is required, built from a message only.
 */
using System;

namespace DORLERIA.Exceptions;

public class RepositoryRequiredException : Exception
{
    public RepositoryRequiredException(string message) : base(message)
    {
    }
}
