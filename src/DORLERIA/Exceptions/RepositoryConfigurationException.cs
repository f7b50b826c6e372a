/*
 * Exception for repository configuration errors, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class RepositoryConfigurationException : Exception
{
    public RepositoryConfigurationException(string message) : base(message)
    {
    }
}
