using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception that indicates a faulty access ticket was received by a server.
    /// </summary>
    [Serializable]
    public class AccessTicketException : Exception
    {
        /// <summary>
        /// The inner exception is optional, so a cause can be kept when one exists.
        /// </summary>
        public AccessTicketException(string message, Exception inner = null) : base(message, inner) { }
    }
}
