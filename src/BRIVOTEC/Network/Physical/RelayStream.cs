using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BRIVOTEC.Network.Physical
{
    /// <summary>
    /// The body of a relay message: a pipe between a local side and the network. On the sending
    /// side the local side writes and ends with Flush, and the connector takes the data with
    /// NetworkRead; on the receiving side the connector puts data in with NetworkWrite and ends it
    /// with Flush, and the local side reads until the end (Read returns 0). The receiving buffer is
    /// bounded (the connector acknowledges only BufferAvailable) unless spooling is enabled.
    /// </summary>
    public class RelayStream : Stream
    {
        /// <summary>
        /// Bytes held before BufferAvailable reports zero.
        /// </summary>
        public const int DefaultCapacity = 0x1_0000;

        private readonly object _sync = new object();
        private readonly LinkedList<byte[]> _segments = new LinkedList<byte[]>();
        private int _headoffset;
        private int _count;
        private bool _completed;
        private bool _spooling;
        private long _totalwritten;
        private long _totalread;
        private EventHandler _writingcompleted;
        private EventHandler _dataavailable;

        public RelayStream()
        {
        }

        #region Events
        /// <summary>
        /// Raised when data was written or the writing completed; a handler added while data is
        /// buffered or after the writing completed is called at once (a sender that found nothing
        /// to send and then listens would otherwise miss the end written in between).
        /// </summary>
        public event EventHandler OnDataAvailable
        {
            add
            {
                bool pending;
                lock (_sync)
                {
                    _dataavailable += value;
                    pending = 0 < _count || _completed;
                }
                if (pending) value?.Invoke(this, EventArgs.Empty);
            }
            remove
            {
                lock (_sync)
                {
                    _dataavailable -= value;
                }
            }
        }

        /// <summary>
        /// Raised when a read freed room in a full buffer.
        /// </summary>
        public event EventHandler OnBufferAvailable;

        /// <summary>
        /// Raised once when the writing completes; a handler added afterwards is called at once.
        /// </summary>
        public event EventHandler OnWritingCompleted
        {
            add
            {
                bool completed;
                lock (_sync)
                {
                    completed = _completed;
                    if (!completed) _writingcompleted += value;
                }
                if (completed) value?.Invoke(this, EventArgs.Empty);
            }
            remove
            {
                lock (_sync)
                {
                    _writingcompleted -= value;
                }
            }
        }
        #endregion

        #region Properties
        public override bool CanRead => true;
        public override bool CanSeek => false;

        /// <summary>
        /// False once the writing has completed (Flush).
        /// </summary>
        public override bool CanWrite { get { lock (_sync) { return !_completed; } } }

        public override long Length { get { lock (_sync) { return _totalwritten; } } }

        public override long Position
        {
            get { lock (_sync) { return _totalread; } }
            set { throw new NotSupportedException("E3972-01: relay stream cannot seek."); }
        }

        /// <summary>
        /// Bytes buffered and not yet read.
        /// </summary>
        public int DataAvailable { get { lock (_sync) { return _count; } } }

        /// <summary>
        /// Room left for network writes.
        /// </summary>
        public int BufferAvailable
        {
            get
            {
                lock (_sync)
                {
                    return _spooling ? UInt16.MaxValue : Math.Max(0, DefaultCapacity - _count);
                }
            }
        }

        /// <summary>
        /// The writing has completed and every byte was read.
        /// </summary>
        public bool IsTransmissionCompleted { get { lock (_sync) { return _completed && _count == 0; } } }

        /// <summary>
        /// Bytes written into the stream so far.
        /// </summary>
        public long TotalBytesSent { get { lock (_sync) { return _totalwritten; } } }
        #endregion

        #region Methods
        /// <summary>
        /// Lifts the buffer bound, so a whole body can be held before it is read.
        /// </summary>
        public void EnableSpooling()
        {
            lock (_sync)
            {
                _spooling = true;
            }
            OnBufferAvailable?.Invoke(this, EventArgs.Empty);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || buffer.Length - offset < count) throw new ArgumentOutOfRangeException(nameof(count));
            if (count == 0) return;
            var segment = new byte[count];
            Buffer.BlockCopy(buffer, offset, segment, 0, count);
            lock (_sync)
            {
                if (_completed) throw new InvalidOperationException("E3972-02: relay stream was already completed.");
                _segments.AddLast(segment);
                _count += count;
                _totalwritten += count;
                Monitor.PulseAll(_sync);
            }
            _dataavailable?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Data from the network; same as Write.
        /// </summary>
        public void NetworkWrite(byte[] buffer, int offset, int count) => Write(buffer, offset, count);

        /// <summary>
        /// Takes what is buffered without waiting; 0 when nothing is.
        /// </summary>
        public int NetworkRead(byte[] buffer, int offset, int count)
        {
            bool freed;
            int result;
            lock (_sync)
            {
                result = Take(buffer, offset, count, out freed);
            }
            if (freed) OnBufferAvailable?.Invoke(this, EventArgs.Empty);
            return result;
        }

        /// <summary>
        /// Waits until data is there or the writing has completed; 0 means the end.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || buffer.Length - offset < count) throw new ArgumentOutOfRangeException(nameof(count));
            bool freed;
            int result;
            lock (_sync)
            {
                while (_count == 0 && !_completed)
                {
                    Monitor.Wait(_sync);
                }
                result = Take(buffer, offset, count, out freed);
            }
            if (freed) OnBufferAvailable?.Invoke(this, EventArgs.Empty);
            return result;
        }

        /// <summary>
        /// Ends the writing: no more data follows.
        /// </summary>
        public override void Flush()
        {
            EventHandler completed;
            lock (_sync)
            {
                if (_completed) return;
                _completed = true;
                completed = _writingcompleted;
                _writingcompleted = null;
                Monitor.PulseAll(_sync);
            }
            _dataavailable?.Invoke(this, EventArgs.Empty);
            completed?.Invoke(this, EventArgs.Empty);
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException("E3972-01: relay stream cannot seek.");
        public override void SetLength(long value) => throw new NotSupportedException("E3972-03: relay stream length is fixed by its writer.");

        protected override void Dispose(bool disposing)
        {
            if (disposing) Flush();
            base.Dispose(disposing);
        }

        public override string ToString() => GetType().Name + "(" + TotalBytesSent + "," + DataAvailable + (CanWrite ? "" : ",final") + ")";

        // Caller holds _sync.
        private int Take(byte[] buffer, int offset, int count, out bool freed)
        {
            bool wasfull = !_spooling && DefaultCapacity <= _count;
            int result = 0;
            while (result < count && _segments.First != null)
            {
                var head = _segments.First.Value;
                int n = Math.Min(count - result, head.Length - _headoffset);
                Buffer.BlockCopy(head, _headoffset, buffer, offset + result, n);
                result += n;
                _headoffset += n;
                if (_headoffset == head.Length)
                {
                    _segments.RemoveFirst();
                    _headoffset = 0;
                }
            }
            _count -= result;
            _totalread += result;
            freed = wasfull && 0 < result;
            return result;
        }
        #endregion
    }
}
