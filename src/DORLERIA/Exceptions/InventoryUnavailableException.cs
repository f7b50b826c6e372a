/*
 * Exception for unavailable inventory, wrapping a message together with an inner cause.
 */
using System;

namespace DORLERIA.Exceptions;

public class InventoryUnavailableException : Exception
{
    public InventoryUnavailableException(string message, Exception inner) : base(message, inner)
    {
    }
}
