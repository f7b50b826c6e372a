/*
 * Serializable exception for an incomplete changeset, constructed only from a message.
 */
using System;

namespace DORLERIA.Exceptions;

[Serializable]
public class ChangeSetIncompleteException : Exception
{
    public ChangeSetIncompleteException(string message) : base(message)
    {
    }
}
