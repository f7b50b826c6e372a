/*
 * Exception for channel validation failures; the detailed constructor takes both a message and an
 * inner exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class ChannelValidationException : Exception
{
    public ChannelValidationException()
    {
    }

    public ChannelValidationException(string message, Exception inner) : base(message, inner)
    {
    }
}
