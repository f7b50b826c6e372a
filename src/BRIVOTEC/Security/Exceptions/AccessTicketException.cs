/*
 * Signals an access-ticket failure, optionally wrapping the exception that caused it.
 */
using System;

namespace BRIVOTEC.Security.Exceptions
{
    public class AccessTicketException : Exception
    {
        public AccessTicketException(string message, Exception inner = null) : base(message, inner) { }
    }
}
