/*
 * Base for a forward-only stream wrapper that keeps a base stream for subclasses and fixes its
 * capabilities. It claims read and write support, refuses seeking, length and position with
 * NotSupportedException, and treats Flush as a no-op. Read and Write are left to derived classes.
 * Trace output is available only in builds that define VERBOSE.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// A stream wrapper that protects itself from writes behind EOF/Dispose.
    /// </summary>
    internal abstract class ProtectStream : Stream
    {
        protected Stream BaseStream { get; }

        #region construction

        /// <summary>
        /// Construct protection around base stream
        /// </summary>
        /// <param name="basestream">base stream</param>
        public ProtectStream(Stream basestream)
        {
            BaseStream = basestream;
        }

        protected virtual bool Verbose => false;

        #endregion

        #region trace

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Calls to this method are dropped, arguments included, from builds that do not define the
        /// VERBOSE symbol.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        #endregion

        #region Stream

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        /// Length and Position throw because the stream cannot seek, so callers must check CanSeek
        /// before using them.
        /// </summary>
        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion

    }
}
