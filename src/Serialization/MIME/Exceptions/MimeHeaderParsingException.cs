/*
 * Exception type for MIME header parsing errors, carrying only a message.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeHeaderParsingException: Exception
    {
        public MimeHeaderParsingException(string message): base(message)
        {
        }
    }
}
