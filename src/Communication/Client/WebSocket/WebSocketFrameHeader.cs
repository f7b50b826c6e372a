/*
 * Describes one decoded frame header. Limit is where the payload ends; for example, an offset of 2
 * plus a length of 125 gives 127.
 */
namespace Communication.Client.WebSocket
{
    public class WebSocketFrameHeader
    {
        public bool             IsFinal;
        public bool             IsMasked;
        public byte[]           MaskingKey;
        public WebSocketCode    Code;
        public long             PayloadLength;
        public int              PayloadOffset;

        public long             Limit      => PayloadOffset + PayloadLength;
    }
}
