using System;

namespace Communication.Client.UDP
{
    /// <summary>Exception thrown when the UDP layer detects that a client connection has been closed.</summary>
    public class UdpConnectionClosedException : Exception {
        /// <summary>
        /// Carries only a message; no inner exception.
        /// </summary>
        public UdpConnectionClosedException(string message) : base(message) { }
    }
}
