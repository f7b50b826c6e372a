using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception for requests that could not be fulfilled.
    /// </summary>
    [Serializable]
    public class AttachmentAccessException : Exception
    {
        /// <summary>
        /// The parameterless constructor leaves the message at the framework default.
        /// </summary>
        public AttachmentAccessException() : base() { }
        public AttachmentAccessException(string message) : base(message) { }
    }
}
