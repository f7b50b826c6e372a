/*
 * Exception for a digest mismatch, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class DigestMismatchException : Exception
{
    public DigestMismatchException(string message) : base(message)
    {
    }
}
