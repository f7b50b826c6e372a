/*
 * Serializable exception for an invalid file name, constructed only from a message.
 */
using System;

namespace DORLERIA.Exceptions;

[Serializable]
public class InvalidFileNameException : Exception
{
    public InvalidFileNameException(string message) : base(message)
    {
    }
}
