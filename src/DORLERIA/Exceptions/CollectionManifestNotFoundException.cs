/*
 * Exception for a collection manifest that was not found, built from a message.
 */
using System;

namespace DORLERIA.Exceptions;

public class CollectionManifestNotFoundException : Exception
{
    public CollectionManifestNotFoundException(string message) : base(message)
    {
    }
}
