/*
 * Exception for WebSocket failures. WasGraceful is true in ClientWebSocket only when a frame read
 * returns zero bytes, meaning the peer closed the connection.
 */
using System;

namespace Communication.Client.WebSocket
{
    public class WebSocketException : Exception
    {
        public WebSocketException(string message, Exception inner = null) : base(message, inner)
        {
        }

        public WebSocketException(bool graceful, string message, Exception inner = null) : base(message, inner)
        {
            WasGraceful = graceful;
        }

        public bool     WasGraceful { get; }
    }
}
