/*
 * Exception for HTML content errors, constructed only from a message string.
 */
using System;

namespace DORLERIA.Exceptions;

public class HtmlContentException : Exception
{
    public HtmlContentException(string message) : base(message)
    {
    }
}
