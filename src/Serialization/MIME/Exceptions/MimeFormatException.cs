/*
 * Exception type for MIME format errors, with an optional inner exception.
 */
using System;


namespace Serialization.MIME.Exceptions
{
    public class MimeFormatException: Exception
    {
        public MimeFormatException(string message, Exception inner = null): base(message, inner)
        {
        }
    }
}
