/*
 * Exception for channel advice failures, created bare or with a message and inner cause.
 */
using System;

namespace DORLERIA.Exceptions;

public class ChannelAdviceException : Exception
{
    public ChannelAdviceException()
    {
    }

    public ChannelAdviceException(string message, Exception inner) : base(message, inner)
    {
    }
}
