using System.Net.WebSockets;

namespace Communication.Client.WebSocket {
    /// <summary>Completion information returned from a Receive() operation.</summary>

    public class WebSocketReceiveResult
        {
            /// <summary>
            /// Set only inside this assembly by the receive path.
            /// </summary>
            public WebSocketMessageType MessageType { get; internal set; }

            public WebSocketCloseStatus CloseStatus { get; internal set; }

            public string CloseStatusDescription { get; internal set; }

            /// <summary>Number of bytes received.</summary>
            public int Count { get; internal set; }

            /// <summary>True is this frame is the final one for a all the frames in a message.</summary>
            public bool EndOfMessage { get; internal set; }
        }
}
