using System;
using System.IO;
using Common;

namespace Serialization.MIME
{
    /// <summary>
    /// Base class for <see cref="InternetStream"/>s that only support writing, see <see cref="WriteObject(object)"/>.
    /// </summary>
    public abstract class InternetWriteStream : InternetStream
    {
        /// <summary>
        /// Constructs a new <see cref="InternetWriteStream"/>.
        /// </summary>
        protected InternetWriteStream()
        {
        }

        /// <inheritdoc/>
        public override bool ShowIO
        {
            // Write streams add their own trace flags on top of the base ones, so either flag
            // turns the output on.
            get => base.ShowIO || Common.ClassTrace.IsTraceEnabled(typeof(InternetWriteStreamIOTraceFlag));
        }

        /// <inheritdoc/>
        public override bool ShowEvents
        {
            get => base.ShowEvents || Common.ClassTrace.IsTraceEnabled(typeof(InternetWriteStreamEventsTraceFlag));
        }

        /// <inheritdoc/>
        public override bool ShowStack
        {
            get => base.ShowStack || Common.ClassTrace.IsTraceEnabled(typeof(InternetWriteStreamStackTraceFlag));
        }

        /// <inheritdoc/>
        public override bool CanRead
        {
            get => false;
        }

        /// <inheritdoc/>
        public override bool CanSeek
        {
            get => false;
        }

        /// <inheritdoc/>
        public override bool CanWrite
        {
            get => true;
        }

        /// <inheritdoc/>
        public override long Length
        {
            get => throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public override long Position
        {
            get => throw new NotSupportedException();

            set => throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public override void Flush()
        {
            // Flush goes through the machine like Write, and the wait rethrows a handler error to
            // the caller.
            QueueEvent(new FlushEvent()).WaitAndValidate();
        }

        /// <inheritdoc/>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The write is finished, or has failed, before this returns; an error is rethrown by
            // WaitAndValidate.
            QueueEvent(new WriteEvent(buffer, offset, count)).WaitAndValidate();
        }

        /// <summary>
        /// Called when an object is ready to be written.
        /// </summary>
        /// <param name="argument"></param>
        public abstract void WriteObject(object argument);

        /// <summary>
        /// Called when the stream object is writing bytes to the underlying stream.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        protected abstract void WriteOutput(byte[] buffer, int offset, int count);
    }
}
