/*
 * Moves a connector's frames over a Stream through queued events. The read loop reads into a
 * pooled 8192-byte buffer, appends the bytes to an input buffer, hands every complete frame to
 * FrameReceive, and then queues the next read. The write loop serializes outgoing frames into an
 * output buffer and sends its whole contents in one asynchronous write at a time. Completion
 * callbacks only queue events. A zero-byte read or a disposed stream becomes a close event, and
 * other failures become error events. Entering the final state waits until no read or write is
 * pending.
 */
using Common.Stateful;
using System.IO;
using BRIVOTEC.Network.Physical.Serialization;
using System;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Diagnostics;
using Common;

namespace BRIVOTEC.Network.Sockets.Abstract
{
    internal abstract class StreamConnector : Connector
    {
        protected class ReadStartEvent : StatefulObject.EventBase
        {
        }

        protected class ReadCompleteEvent : TransferEvent
        {
            public ReadCompleteEvent(IAsyncResult ar)
                : base(ar) { }
        }

        protected class WriteStartEvent : StatefulObject.EventBase
        {
        }

        protected class WriteCompleteEvent : StatefulObject.EventBase
        {
            public int BytesWritten { get; }

            public WriteCompleteEvent(int count)
            {
                BytesWritten = count;
            }
        }

        // i/o streams
        protected abstract Stream IO { get; }

        // input states
        private IAsyncResult _readar;
        /// <summary>
        /// Holds received bytes that do not yet form a complete frame; they are moved to the front
        /// after each read.
        /// </summary>
        private readonly MemoryStream _inputbuffer;

        // output states
        private IAsyncResult _writear;
        /// <summary>
        /// Collects serialized frames until the next write takes its whole contents.
        /// </summary>
        private readonly MemoryStream _outputbuffer;

        // verify IO layer available
        protected virtual bool IsIOAvailable => true;

        // default connection conditions
        protected override bool CanEnterFinal =>
            base.CanEnterFinal
            && _readar == null
            && _writear == null;

        public StreamConnector(INetworkAdapter adapter)
            : base(adapter)
        {
            // local states
            _inputbuffer = new MemoryStream();
            _outputbuffer = new MemoryStream();

            // set up handlers
            AddHandler<ReadStartEvent>(ProcessReadStart);
            AddHandler<ReadCompleteEvent>(ProcessReadComplete);
            AddHandler<WriteStartEvent>(ProcessWriteStart);
            AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
        }

        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            base.OnEnterState(snew);
        }

        private void ProcessReadStart(ReadStartEvent e)
        {
            // A read starts only when I/O is enabled and no read is pending, so at most one read
            // is outstanding. A start event arriving in Closing or Final is dropped quietly.
            if (IsIOEnabled && _readar == null)
                ReadStart();
            else if (State is Closing || State is Final)
            { /* after-close-read, ignore */ }
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessReadComplete(ReadCompleteEvent e)
        {
            ReadComplete(e);

            // While terminating, each completed read or write retries the final transition, which
            // CanEnterFinal allows once both pending fields are null.
            if (State is Terminating)
                TryEnterFinal();
        }

        private void ProcessWriteStart(WriteStartEvent e)
        {
            // Example: frames of 10 and 20 bytes queued while idle produce a single 30-byte write.
            // Frames added while that write runs wait in the buffer and are sent by the start
            // event queued on completion.
            if (_writear == null
                && 0 < _outputbuffer.Length
                && IsIOAvailable)
            {
                var buffer = _outputbuffer.ToArray();
                _writear = WriteStart(buffer);
                // ToArray gave the write its own array, so the buffer can be emptied at once and
                // new frames appended without touching the bytes in flight.
                _outputbuffer.SetLength(0L);
            }
        }

        private void ProcessWriteComplete(WriteCompleteEvent e)
        {
            // Clearing the pending write first lets the next WriteStartEvent begin a new write.
            _writear = null;

            if (State is Terminating)
                TryEnterFinal();
            else if (0 < _outputbuffer.Length)
                QueueEvent(new WriteStartEvent());
        }

        // link read/write

        private void ReadStart()
        {
            var buffer = null as byte[];
            try
            {
                // After BeginRead succeeds, buffer is set to null, which hands the array to the
                // pending read; ReadComplete releases it. If allocation or BeginRead throws, the
                // finally block releases what was allocated and an error event is queued.
                buffer = BP.Allocate(8192L, "U4036-15-stream-connector-read-[" + IO?.ToString() + "]");
                _readar = IO.BeginRead(buffer, 0, buffer.Length, ar => QueueEvent(new ReadCompleteEvent(ar)), buffer);
                buffer = null;
            }
            catch (Exception ex)
            { QueueEvent(new ErrorEvent(ex)); }
            finally
            {
                BP.Release(buffer);
            }
        }

        private void ReadComplete(ReadCompleteEvent e)
        {
            int bytes;
            // The buffer is the array passed as state to BeginRead, and it is released in finally
            // whatever the outcome.
            var buffer = e.AR.AsyncState as byte[];
            EnsureIsProcessing();

            try
            {
                // _readar is cleared before EndRead, so even a failed read leaves no pending read
                // blocking the final state.
                _readar = null;
                bytes = IO.EndRead(e.AR);
                // EndRead returning 0 means the stream has ended, so a close event is queued
                // instead of another read.
                if (0 < bytes)
                    ReadCapture(buffer, 0, bytes);
                else
                    QueueEvent(new CloseEvent());
            }
            catch (ObjectDisposedException)
            { QueueEvent(new CloseEvent()); }
            catch (Exception ex)
            { QueueEvent(new ErrorEvent(ex)); }
            finally
            {
                BP.Release(buffer);
            }
        }

        private void ReadCapture(byte[] buffer, int offset, int count)
        {
            // New bytes are appended at the end, and frames are then read from the start until
            // ReadFrame returns null. TruncateLeft keeps only the bytes after the stream position
            // for the next read.
            _inputbuffer.Position = _inputbuffer.Length;
            _inputbuffer.Write(buffer, offset, count);

            _inputbuffer.Position = 0L;
            while (true)
            {
                var header = FrameSerializer.ReadFrame(_inputbuffer);
                if (header == null)
                    break;

                FrameReceive(header);
            }
            TruncateLeft(_inputbuffer);

            // Each successful read queues the next one, so reading continues until a close or
            // error event.
            QueueEvent(new ReadStartEvent());
        }

        private IAsyncResult WriteStart(byte[] buffer)
            => IO.BeginWrite(buffer, 0, buffer.Length, WriteComplete, buffer);

        /// <summary>
        /// Runs as the stream's completion callback and only queues events rather than changing
        /// connector state.
        /// </summary>
        private void WriteComplete(IAsyncResult ar)
        {
            try
            {
                IO.EndWrite(ar);
                var buffer = ar.AsyncState as byte[];
                if (buffer != null)
                    QueueEvent(new WriteCompleteEvent(buffer.Length));
                else
                    throw new InvalidOperationException("E3965-14: unexpected async-state [" + ar.AsyncState + "].");
            }
            catch (Exception e)
            { QueueEvent(new ErrorEvent(e)); }
        }

        // frame I/O

        protected override void FrameSendWork(FrameHeader frame)
        {
            // If a write is already pending, the new bytes stay in the buffer for
            // ProcessWriteComplete to send.
            FrameSerializer.WriteFrame(frame, _outputbuffer);
            FrameCleanup(frame);

            if (_writear == null)
                QueueEvent(new WriteStartEvent());
        }

        /// <summary>
        /// Moves the unread bytes after Position to the start of the stream. With length 100 and
        /// position 60, 40 bytes are copied to the front, leaving length 40 and position 40.
        /// Position equal to length empties the stream, and position 0 leaves it untouched.
        /// </summary>
        protected void TruncateLeft(MemoryStream s)
        {
            if (s.Position == s.Length)
                s.SetLength(0L);
            else if (0L < s.Position)
            {
                var count = (int)(s.Length - s.Position);
                var buffer = new byte[count];

                s.Read(buffer, 0, count);
                s.SetLength(0L);
                s.Write(buffer, 0, count);
            }
        }
    }
}
