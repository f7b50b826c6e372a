/*
 * Exception for an inaccessible collection, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class CollectionInaccessibleException : Exception
{
    public CollectionInaccessibleException(string message) : base(message)
    {
    }
}
