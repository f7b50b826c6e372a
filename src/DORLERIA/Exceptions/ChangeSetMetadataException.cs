/*
 * Exception for changeset metadata errors, with an optional inner cause exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class ChangeSetMetadataException : Exception
{
    public ChangeSetMetadataException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
