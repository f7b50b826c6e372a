/*
 * Base class for the read and write frame buffers. It wraps one MemoryStream whose position and
 * length the subclasses move as they parse or build frames. It also provides byte-level read and
 * write, a reset that empties the stream, a check that throws on failure, and debug tracing gated
 * by a verbose trace flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Common;
using Communication.Diagnostics;

namespace Communication.Client.WebSocket.Abstract
{
    /// <summary>Holds the bytes received from a WebSocket so far.</summary>
    public abstract class WebSocketFrameBuffer : IDisposable
    {
        /// <summary>The buffer.</summary>
        protected MemoryStream Buffer { get; }

        /// <summary>The buffer offset.</summary>
        public long Position { get => Buffer.Position; protected set => Buffer.Position = value; }
        /// <summary>The buffered data length.</summary>
        public long Length { get => this.Buffer.Length; }


        public WebSocketFrameBuffer() {
            this.Buffer = new MemoryStream();
        }

        /// <summary>
        /// The trace switch is read on every access, so turning the verbose WebSocket protocol flag
        /// on or off takes effect without recreating the buffer.
        /// </summary>
        protected bool Verbose { get => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolVerboseTraceFlag)); }

        public override string ToString() => this.GetType().Name;

        [Conditional("DEBUG")]
        protected void Trace(string message, params Object[] data) {
           
        }

        /// <summary>
        /// The Conditional attribute removes these calls, argument evaluation included, from builds
        /// without DEBUG; in DEBUG builds a message is logged only when condition holds.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params Object[] data) {
            if (condition) {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Check(bool condition) {
            if (!condition) {
                throw new ApplicationException("E4484-12: WS frame buffer CHECK.");
            }
        }

        public void Dispose() {
            this.Dispose(disposing: true);
        }

        protected virtual void Dispose(bool disposing) {
            this.Buffer.Dispose();
        }

        /// <summary>
        /// MemoryStream.ReadByte returns -1 at end of stream, which this cast turns into 0xFF, so
        /// callers check Length before reading.
        /// </summary>
        protected byte ReadByte() => (byte)this.Buffer.ReadByte();

        protected void WriteByte(byte a) => this.Buffer.WriteByte(a);

        /// <summary>
        /// The position is reset as well as the length, so the next write starts at offset zero.
        /// </summary>
        protected void ResetBuffer() {
            this.Position = 0;
            this.Buffer.SetLength(0);
        }
    }
}
