/*
 * Exception type for MIME encoding errors, carrying only a message.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeEncodingException: Exception
    {
        public MimeEncodingException(string message)
            : base(message)
        {
        }
    }
}
