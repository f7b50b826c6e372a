/*
 * Exception type for MIME character set errors, carrying only a message.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeCharacterSetException: Exception
    {
        public MimeCharacterSetException(string message)
            : base(message)
        {
        }
    }
}
