/*
 * Exception for changeset publication errors, with an optional inner cause exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class ChangeSetPublicationException : Exception
{
    public ChangeSetPublicationException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
