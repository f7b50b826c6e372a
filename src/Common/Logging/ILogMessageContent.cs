using System;

namespace Common.Logging
{
    /// <summary>
    /// One item of a message body; Content is a string or a byte array.
    /// </summary>
    public interface ILogMessageContent
    {
        String ContentType { get; }

        Object Content { get; }
    }
}
