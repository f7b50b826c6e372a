/*
 * A stream whose user side works only through BeginRead/BeginWrite and whose network side works
 * through ProtectedRead/ProtectedWrite. User writes are queued as events and appended to a
 * plaintext write buffer. ProtectedRead drains that buffer into a destination as an IV followed by
 * ciphertext. ProtectedWrite decrypts a block of known length from a source into a read buffer,
 * then queues an event that completes the single pending user read. DataAvailable reports
 * plaintext waiting for ProtectedRead, and BufferAvailable reports that the read buffer was fully
 * consumed and emptied.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Common;
using Common.Stateful;

namespace BRIVOTEC.Security.Abstract
{
    public abstract class ProtectedStream : StatefulStream
    {
        /// <summary>
        /// Plaintext from user writes waiting to be encrypted by ProtectedRead; it is locked on
        /// itself.
        /// </summary>
        private readonly MemoryStream _writebuffer;
        /// <summary>
        /// Decrypted bytes from ProtectedWrite waiting for user reads; _readpos marks how much of
        /// it has already been consumed.
        /// </summary>
        private readonly MemoryStream _readbuffer;
        private readonly Lazy<SymmetricAlgorithm> _protalg;
        /// <summary>
        /// The single outstanding user read, or null; a second BeginRead while this is set fails.
        /// </summary>
        private UserReadEvent _readar;
        private long _readpos;

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }


        /// <summary>
        /// True when the decrypted read buffer holds nothing.
        /// </summary>
        public bool IsWriteProtectedBufferAvailable { get { return _readbuffer.Length == 0; } }
        /// <summary>
        /// True when user plaintext is waiting for ProtectedRead.
        /// </summary>
        public bool IsDataAvailable { get { return 0 < _writebuffer.Length; } }
        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        protected SymmetricAlgorithm ProtectionAlgorithm { get { return _protalg.Value; } }

        /// <summary>
        /// ProtectedWrite reads exactly this many bytes back as the IV, so CreateNextIV must
        /// produce IVs of this length for the two sides to match.
        /// </summary>
        protected int BlockByteSize { get { return 16; } }

        protected abstract SymmetricAlgorithm CreateProtectionAlgorithm();
        protected abstract byte[] CreateNextIV();
        /// <summary>
        /// Receives the IV bytes read from the source and returns the IV used for decryption.
        /// </summary>
        protected abstract byte[] ValidateIV(byte[] argument);

        public event EventHandler DataAvailable;

        public event EventHandler BufferAvailable;

        /// <summary>
        /// All user requests and lifecycle changes arrive as queued events handled by these
        /// methods, not as direct calls.
        /// </summary>
        public ProtectedStream()
        {
            Tag = ObjectNumberFactory.GetNextTag();
            _writebuffer = new MemoryStream();
            _readbuffer = new MemoryStream();
            _protalg = new Lazy<SymmetricAlgorithm>(CreateProtectionAlgorithm);
            AddHandler<UserWriteEvent>(ProcessUserWrite);
            AddHandler<UserReadEvent>(ProcessUserRead);
            AddHandler<UserReadAvailable>(ProcessReadAvailable);
            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<DisposeEvent>(ProcessDispose);
        }
        public string Tag { get; set; }

        public override string ToString()
        {
            return GetType().Name + "(" + Tag + ")";
        }

        protected override bool ShowEvents { get { return false; } }
        protected override bool ShowState { get { return false; } }

        #region Inner Classes

        private class Closing : StateBase
        { }

        private class UserWriteEvent : IoEventBase
        {
            public UserWriteEvent(byte[] buffer, int offset, int count, AsyncCallback callback, object state) :
                base(buffer, offset, count, callback, state)
            {
                IsUserRequest = true;
            }
        }

        private class UserReadEvent : IoEventBase
        {
            /// <summary>
            /// Number of bytes copied into the caller's buffer, returned by EndRead.
            /// </summary>
            public int result;

            public UserReadEvent(byte[] buffer, int offset, int count, AsyncCallback callback, object state) :
                base(buffer, offset, count, callback, state)
            {
                IsUserRequest = true;
            }
        }

        private class UserReadAvailable : EventBase
        {
        }

        private class CloseEvent : EventBase
        {
        }

        // this is used instead of the standard CryptoStream because we
        // may need to dispose it but leave the underlying stream open.
        private class CryptoStream : System.Security.Cryptography.CryptoStream
        {
            /// <summary>
            /// When true, disposal of this wrapper leaves the wrapped stream open.
            /// </summary>
            private readonly bool _leaveopen;

            public CryptoStream(
                Stream stream, ICryptoTransform transform, CryptoStreamMode mode, bool leaveopen) :
                base(stream, transform, mode)
            {
                _leaveopen = leaveopen;
            }

            /// <summary>
            /// The final block is flushed explicitly first, because with leaveopen set the base
            /// receives disposing false and does not close the underlying stream.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (!HasFlushedFinalBlock)
                {
                    FlushFinalBlock();
                }
                base.Dispose(!_leaveopen);
            }
        }

        #endregion

        protected override void OnEnterState(StatefulStream.StateBase snew)
        {
            // Entering Closing fails any pending read with ObjectDisposedException, so a caller
            // blocked in EndRead is released.
            if (snew is Closing)
            {
                if (_readar != null)
                {
                    _readar.Complete(new ObjectDisposedException("W4045-13: protected stream closed."));
                    _readar = null;
                }
            }
        }

        private void ProcessUserWrite(UserWriteEvent e)
        {
            var dataready = default(bool);
            var status = default(Exception);

            try
            {
                // The first user I/O moves the stream from Initial to Writing, which changes how a
                // later close is handled.
                Initialize();
                lock (_writebuffer)
                {
                    // DataAvailable is raised only on the change from empty to non-empty, so it fires
                    // once per batch rather than on every write; checked under the lock, so a
                    // ProtectedRead emptying the buffer meanwhile is seen.
                    dataready = _writebuffer.Length == 0;
                    // Seeking to the end makes each write append after any bytes not yet taken by
                    // ProtectedRead.
                    _writebuffer.Seek(0, SeekOrigin.End);
                    _writebuffer.Write(e.Buffer, e.Offset, e.Count);
                }
                if (dataready)
                {
                    DataAvailable?.Invoke(this, null);
                }
            }
            catch (Exception x)
            {
                status = x;
            }
            // The write is completed as soon as the bytes are buffered, before they are encrypted
            // or sent.
            CompleteWaitableEvent(e, status);
        }

        private void ProcessUserRead(UserReadEvent e)
        {
            var completed = default(bool);
            var status = default(Exception);

            try
            {
                if (_readar != null)
                {
                    throw new InvalidOperationException(
                        "E4036-07: read already pending.");
                }
                Initialize();
                _readar = e;
                // The read completes at once if decrypted bytes are buffered; otherwise it waits
                // in _readar until ProtectedWrite queues UserReadAvailable.
                UserReadTryComplete();
                completed = true;
            }
            catch (Exception x)
            {
                status = x;
            }

            // A successful read is completed by UserReadTryComplete, now or later, so only
            // failures are completed here.
            if (!completed)
            {
                CompleteWaitableEvent(e, status);
            }
        }

        private void ProcessReadAvailable(UserReadAvailable e)
        {
            UserReadTryComplete();
        }

        private void ProcessClose(CloseEvent e)
        {
            // Closing from Initial goes straight to Final, and from Writing goes to Closing. A
            // repeated close in Closing or Final is ignored, and any other state is reported as
            // unhandled.
            if (State is StatefulStream.Initial)
            {
                SetState(new StatefulStream.Final());
            }
            else if (State is StatefulStream.Writing)
            {
                SetState(new Closing());
            }
            else if (!(State is Closing) && !(State is StatefulStream.Final))
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            // Dispose finishes Initial or Closing to Final. From any other non-final state, such
            // as Writing, it moves only to Closing, so a second dispose is needed to reach Final.
            if (State is StatefulStream.Initial || State is Closing)
            {
                SetState(new StatefulStream.Final());
            }
            else if (!(State is StatefulStream.Final))
            {
                SetState(new Closing());
            }
        }

        /// <summary>
        /// Copies up to Count bytes starting at _readpos. For example, with 100 bytes buffered, a
        /// read of 30 returns 30 and moves _readpos to 30. Once everything is consumed, the buffer
        /// is emptied and BufferAvailable is raised, but the request stays pending for the next
        /// ProtectedWrite. Completion and the event both run outside the lock.
        /// </summary>
        private void UserReadTryComplete()
        {
            var readind = false;
            var endrequest = false;
            var r = _readar;
            if (r != null)
            {
                lock (_readbuffer)
                {
                    if (_readpos < _readbuffer.Length)
                    {
                        _readbuffer.Position = _readpos;
                        r.result = _readbuffer.Read(r.Buffer, r.Offset, r.Count);
                        _readpos = _readbuffer.Position;
                        _readar = null;
                        endrequest = true;
                    }
                    else
                    {
                        if (0 < _readbuffer.Length)
                        {
                            _readbuffer.SetLength(0);
                            _readpos = 0;
                            readind = true;
                        }
                    }
                }
                if (endrequest)
                    CompleteWaitableEvent(r, null);
                if (readind)
                    BufferAvailable?.Invoke(this, null);
            }
        }

        public void ProtectedRead(Stream destination)
        {
            // write protected iv
            // store write protected block
            lock (_writebuffer)
            {
                // The position is set to 0 so that CopyTo sends the whole buffer. The same key is
                // used each time with a fresh IV, and the IV is written ahead of the ciphertext.
                // Disposing the wrapper flushes the final block but leaves the destination open.
                // The buffer is then cleared for the next batch.
                _writebuffer.Position = 0;
                var protalg = ProtectionAlgorithm;
                var xvalue = protalg.Key;
                var ivalue = CreateNextIV();
                destination.Write(ivalue);
                using (var xform = protalg.CreateEncryptor(xvalue, ivalue)) // IV varies
                using (var write = new CryptoStream(
                    destination, xform, CryptoStreamMode.Write, true))
                {
                    _writebuffer.CopyTo(write);
                }
                _writebuffer.SetLength(0);
            }
        }

        /// <summary>
        /// Exactly bytes bytes are taken from the source: the first BlockByteSize bytes are the IV
        /// and the rest is ciphertext. For example, 48 bytes give a 16-byte IV and 32 bytes of
        /// ciphertext.
        /// </summary>
        public void ProtectedWrite(Stream source, int bytes)
        {
            using (var preadstream = new PartialReadStream(source, bytes))
            {
            // read protected block
            // set the read buffer to the protected stream result

                lock (_readbuffer)
                {
                    _readbuffer.Seek(0, SeekOrigin.End); // position at end, for input to read buffer
                    var lpos = _readbuffer.Position;
                    var protalg = ProtectionAlgorithm;
                    var xvalue = protalg.Key;
                    var ivalue = ValidateIV(preadstream.ReadBuffer(BlockByteSize));
                    using (var xform = protalg.CreateDecryptor(xvalue, ivalue))
                    using (var read = new CryptoStream(
                        preadstream, xform, CryptoStreamMode.Read, true))
                    {
                        // Decrypted bytes are appended after any bytes still unread, and user
                        // reads continue from _readpos.
                        read.CopyTo(_readbuffer);
                    }
                }

            // reset the position of read stream
            // in case the source stream is used for something else
            source.Position = preadstream.BasePosition + preadstream.Length;
            }

            // queue the bytes available event to push to waitable events

            QueueEvent<UserReadAvailable>(new UserReadAvailable());
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Synchronous I/O is refused, so reads and writes go only through BeginRead and BeginWrite
        /// and the event queue.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // The queued event is itself the IAsyncResult, and EndRead expects that same object
            // back.
            return QueueEvent(new UserReadEvent(buffer, offset, count, callback, state));
        }
        public override int EndRead(IAsyncResult ar)
        {
            try
            {
                if (ar is UserReadEvent e)
                {
                    // Blocks until the read is completed, then returns the byte count stored by
                    // UserReadTryComplete.
                    return e.WaitAndValidate().result;
                }
                throw new ArgumentException(
                    "E4036-08: argument was not a read request.");
            }
            catch (Exception x)
            {
                throw ConvertException(x).PreserveStackTrace();
            }
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return QueueEvent(new UserWriteEvent(buffer, offset, count, callback, state));
        }
        public override void EndWrite(IAsyncResult ar)
        {
            if (ar is UserWriteEvent e)
            {
                // Returns once the bytes are buffered, not once they are encrypted.
                e.WaitAndValidate();
            }
            else
            {
                throw new ArgumentException(
                    "E4036-08: argument was not a write request.");
            }
        }

        public override void Close()
        {
            QueueEvent(new CloseEvent());
            base.Close();
        }
        protected override void Dispose(bool disposing)
        {
            // Dispose also queues a CloseEvent, so it takes the same close path as Close before
            // base disposal.
            QueueEvent(new CloseEvent());
            base.Dispose(disposing);
        }

        private void Initialize()
        {
            // Only the first call acts; later calls in other states do nothing.
            if (State is StatefulStream.Initial)
            {
                SetState(new StatefulStream.Writing());
            }
        }
        private Exception ConvertException(Exception ex)
        {
            // Failures are rethrown with a TargetInvocationException unwrapped to its inner
            // exception.
            if (ex is System.Reflection.TargetInvocationException te &&
                te.InnerException != null)
            {
                ex = te.InnerException;
            }
            return ex;
        }
    }
}
