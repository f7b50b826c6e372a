/*
 * Loopback stream that keeps written bytes in memory and hands them back to readers in the same
 * order. Read, Write and Dispose calls become ReadEvent, WriteEvent and DisposeEvent objects
 * queued to the StatefulStream base, which passes each one to the matching Process handler. The
 * first read or write moves the state from Initial to Writing, and dispose moves it to Final,
 * which frees the buffer. At most one read can wait at a time. ReadFlush runs after every write
 * and every new read and completes that read as soon as unread bytes exist.
 */
using System;
using System.IO;

using Common;
using Common.Stateful;

namespace BRIVOTEC.Infrastructure
{
    public class EchoStream : StatefulStream
    {
        /// <summary>
        /// The one read waiting for data, or null when no read is pending.
        /// </summary>
        private ReadEvent _readar;
        /// <summary>
        /// Holds the written bytes; bytes before _readposition have already been read.
        /// </summary>
        private readonly MemoryStream _buffer;
        /// <summary>
        /// Offset in _buffer where the next read starts; it is reset to 0 whenever every buffered
        /// byte has been consumed.
        /// </summary>
        private long _readposition;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// The stream cannot seek and grows without bound, so length and position are not
        /// supported.
        /// </summary>
        public override long Length => throw new NotImplementedException();

        public override long Position
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public EchoStream() : base()
        {
            _buffer = new MemoryStream();

            AddHandler<ReadEvent>(ProcessRead);
            AddHandler<WriteEvent>(ProcessWrite);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        protected override bool ShowEvents => false;

        /// <summary>
        /// Shows the read offset and the buffered length; for example, EchoStream(4, 10) means 6
        /// bytes are still unread.
        /// </summary>
        public override string ToString() =>
            GetType().Name + "(" + _readposition + ", " + _buffer.Length + ")";

        protected override void OnEnterFinal()
        {
            base.OnEnterFinal();

            _buffer.Dispose();
        }

        private void ProcessWrite(WriteEvent e)
        {
            bool deferred = false;
            Exception error = null;

            try
            {
                // Either kind of operation leaves Initial, so a read may start before any write.
                if (State is Initial) SetState(new Writing());

                if (State is Writing)
                {
                    // Always append at the end, because ReadFlush moves Position to the read
                    // offset.
                    _buffer.Position = _buffer.Length;
                    _buffer.Write(e.Buffer, e.Offset, e.Count);
                    // Lets a read that was waiting for data complete with the bytes just written.
                    ReadFlush();
                }
                else
                {
                    throw new InvalidOperationException(
                        "E4051-22: echo stream can not write in state [" +
                        State + "].");
                }
            }
            catch (Exception caught)
            {
                // The error is not thrown on this thread; it is passed into the event's
                // completion.
                error = caught;
            }

            // Complete deferred events,
            // when the operation is completed.
            if (!deferred)
            {
                CompleteWaitableEvent(e, error);
            }
        }

        private void ProcessRead(ReadEvent e)
        {
            bool deferred = false;
            Exception error = null;

            try
            {
                if (State is Initial) SetState(new Writing());

                if (State is Writing)
                {
                    // Only one read may be pending. A second read is completed at once with this
                    // error, because deferred is still false at this point.
                    if (_readar != null)
                    {
                        throw new InvalidOperationException(
                            "E4051-21: another read operation is already in progress.");
                    }

                    _readar = e;

                    // Must indicate that reading does
                    // not complete immediately and instead is deferred.
                    deferred = true;

                    // May complete the read at once if unread bytes are already buffered;
                    // otherwise the read stays in _readar until the next write.
                    ReadFlush();
                }
                else
                {
                    throw new InvalidOperationException(
                        "E4051-20: echo stream can not read in state [" +
                        State + "].");
                }
            }
            catch (Exception caught)
            {
                error = caught;
            }

            // Complete deferred events,
            // when the operation is completed.
            if (!deferred)
            {
                CompleteWaitableEvent(e, error);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            // Dispose is accepted once; a second dispose after Final goes to ReportUnhandledEvent.
            if (!(State is Final))
            {
                // The pending read is detached before entering Final, which disposes the buffer,
                // and is then failed with ObjectDisposedException instead of being served.
                ReadEvent pending = _readar;
                _readar = null;

                SetState(new Final());

                if (null != pending)
                {
                    CompleteWaitableEvent(pending, new ObjectDisposedException(GetType().Name));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ReadFlush()
        {
            long remaining;
            ReadEvent readev = null;

            ReadEvent readevent = _readar;

            if (null != readevent)
            {
                // Check if any bytes are available to read.
                remaining = _buffer.Length - _readposition;

                // With nothing unread the read stays pending, so a read completes with zero bytes
                // only if it asked for zero.
                if (0 < remaining)
                {
                    // Completes as soon as any data exists, possibly with fewer bytes than
                    // requested. Example: with 10 bytes buffered at offset 0, a read of 4 copies 4
                    // and leaves _readposition at 4; a following read of 8 gets the remaining 6.
                    int count = Math.Min(
                        readevent.Count, (int)remaining);

                    // Read one or more bytes to complete the operation.
                    _buffer.Position = _readposition;
                    _buffer.Read(readevent.Buffer, readevent.Offset, count);
                    _readposition = _buffer.Position;

                    // Complete the read-operation including the
                    // number of bytes we managed to read.
                    _readar = null;

                    readevent.Result = count;
                    readev = readevent;
                }
            }

            // Truncate the buffer if everything has been read.
            if (_readposition == _buffer.Length)
            {
                // Once the reader has caught up, for example at offset 10 of 10, the buffer is
                // emptied so it does not keep consumed data. This check also runs when no read is
                // pending.
                _buffer.SetLength(0);
                _readposition = 0;
            }

            // Signal the completion of the event
            // if it was deferred at an earlier occasion.
            if (null != readev)
            {
                CompleteWaitableEvent(readev, null);
            }
        }

        /// <summary>
        /// Writes land in the memory buffer immediately, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
            // Nothing to do.
        }

        public override int Read(
            byte[] buffer, int offset, int count)
        {
            // Blocks the caller until ProcessRead or a later write completes the event, then
            // returns how many bytes were copied.
            return this
                .QueueEvent(new ReadEvent(
                    buffer, offset, count, true))
                .WaitAndValidate()
                .Result;
        }

        public override IAsyncResult BeginRead(
            byte[] buffer, int offset, int count,
            AsyncCallback callback, object state)
        {
            // The returned ReadEvent itself serves as the IAsyncResult that is handed back to
            // EndRead.
            var evt = new ReadEvent(
                buffer, offset, count, true);

            evt.AsyncState = state;
            evt.IsAsynchronous = true;
            // The callback is optional and is only invoked when one was given.
            evt.OnComplete += (sender, args) => callback?.Invoke(evt);

            this.QueueEvent(evt);

            return evt;
        }

        public override int EndRead(IAsyncResult argument)
        {
            // It is valid to call this even though
            // the event is already completed and the result is avaliable.
            if (argument is ReadEvent evt)
            {
                // Waits if the read is still pending, then returns the number of bytes copied.
                return evt.WaitAndValidate().Result;
            }
            else
            {
                // Only the ReadEvent returned by BeginRead is accepted.
                throw new ArgumentException();
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Blocks until ProcessWrite has appended the bytes.
            this
                .QueueEvent(new WriteEvent(
                    buffer, offset, count, true))
                .WaitAndValidate();
        }

        public override IAsyncResult BeginWrite(
            byte[] buffer, int offset, int count,
            AsyncCallback callback, object state)
        {
            // As with BeginRead, the WriteEvent itself is the IAsyncResult.
            var evt = new WriteEvent(
                buffer, offset, count, true);

            evt.AsyncState = state;
            evt.IsAsynchronous = true;
            evt.OnComplete += (sender, args) => callback?.Invoke(evt);

            this.QueueEvent(evt);

            return evt;
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            // It is valid to call this even though
            // the event is already completed and the result is avaliable.
            if (asyncResult is WriteEvent evt)
            {
                evt.WaitAndValidate();
            }
            else
            {
                throw new ArgumentException();
            }
        }
    }
}
