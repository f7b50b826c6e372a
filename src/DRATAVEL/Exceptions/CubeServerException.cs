using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception reported by a HTTP/2 web server; this captures the raw message text
    /// of such messages, causing the (likely interpreted) exception to be rethrown.
    /// </summary>
    [Serializable]
    public class CubeServerException : Exception
    {
        /// <summary>
        /// The message holds the raw text returned by the server.
        /// </summary>
        public CubeServerException(string message) : base(message) { }
        public CubeServerException(string message, Exception inner) : base(message, inner) { }
    }
}
