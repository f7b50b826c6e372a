/*
 * Serializable exception for changing a frozen changeset; the parameterless constructor supplies a
 * fixed default message.
 */
using System;

namespace DORLERIA.Exceptions;

[Serializable]
public class ChangeFrozenException : Exception
{
    public ChangeFrozenException() : this("E2842-01: cannot modify a frozen changeset.")
    {
    }

    public ChangeFrozenException(string message) : base(message)
    {
    }
}
