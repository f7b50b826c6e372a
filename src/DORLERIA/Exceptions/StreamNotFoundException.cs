/*
 * Exception for a stream that was not found, built from a message only.
 */
using System;

namespace DORLERIA.Exceptions;

public class StreamNotFoundException : Exception
{
    public StreamNotFoundException(string message) : base(message)
    {
    }
}
