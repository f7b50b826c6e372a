/*
 * Exception for collection mount failures, created bare or wrapping an inner exception with a
 * message.
 */
using System;

namespace DORLERIA.Exceptions;

public class CollectionMountException : Exception
{
    public CollectionMountException()
    {
    }

    public CollectionMountException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
