/*
 * Changeset serialization exception with an optional inner cause; the XML-specific exception
 * derives from it.
 */
using System;

namespace DORLERIA.Exceptions;

public class ChangeSetSerializationException : Exception
{
    public ChangeSetSerializationException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
