/*
 * Fixed text joined to the client key before hashing, in order to verify the server's accept
 * header.
 */
namespace Communication.Client.WebSocket
{
    internal class WebSocketConstants
    {
        public const string StaticUUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    }
}
