/*
 * Exception type for MIME header semantic errors, carrying only a message.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeHeaderSemanticException: Exception
    {
        public MimeHeaderSemanticException(string message)
            : base(message)
        {
        }
    }
}
