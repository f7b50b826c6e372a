/*
 * Exception for store connection failures, with an optional inner cause exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class StoreConnectException : Exception
{
    public StoreConnectException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
