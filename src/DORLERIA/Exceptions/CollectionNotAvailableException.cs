/*
 * Exception for an unavailable collection, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class CollectionNotAvailableException : Exception
{
    public CollectionNotAvailableException(string message) : base(message)
    {
    }
}
