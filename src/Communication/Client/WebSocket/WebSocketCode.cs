namespace Communication.Client.WebSocket
{
    /// <summary>
    /// The opcode of a WebSocket frame (the low 4 bits of its first byte, RFC 6455 5.2).
    /// </summary>
    public enum WebSocketCode : byte
    {
        Continuation = 0x0,
        Text = 0x1,
        Binary = 0x2,
        Close = 0x8,
        Ping = 0x9,
        Pong = 0xA,
    }
}
