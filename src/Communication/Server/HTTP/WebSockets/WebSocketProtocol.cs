using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Communication.Client.WebSocket;
using Communication.Diagnostics;
using Communication.Server.HTTP.Abstract;

using Common;
using Common.Stateful;

namespace Communication.Server.HTTP.WebSockets
{
    /// <summary>
    ///     The web socket client avoids separate concepts of reading and writing. The client's public interface is based
    ///     on a classic stream interface. Reads and writes are turned into read and write events, processed by the
    ///     stream state in the statful worker thread. The web socket client hence has a stateful stream and adds its
    ///     various states and event handlers.
    /// </summary>
    public class WebSocketProtocol : StatefulStream
    {
        /// <summary>
        ///     Default interval of connection keep-alive pings.
        /// </summary>
        protected double PingInterval = 9.0d;

        /// <summary>
        ///     Event that is invoked on validly closed connections.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        ///     Construct a new WebSocket protocol instance.
        /// </summary>
        /// <param name="context">
        ///     An already open socket connection.
        /// </param>
        public WebSocketProtocol(IRawSocketContext context)
        {
            Context = context;
            BR = new WebSocketReadFrameBuffer();
            BW = new WebSocketWriteFrameBuffer(false);

            _framewaiters = new WaitableEventQueue<FrameWaitEvent>();
            AddHandler<FrameWaitEvent>(ProcessFrameWait);
            AddHandler<ClientReadEvent>(ProcessRead);
            AddHandler<SocketReadComplete>(ProcessSocketRead);
            AddHandler<SocketCloseEvent>(ProcessSocketClose);
            AddHandler<WriteEvent>(ProcessWrite);
            AddHandler<FlushEvent>(ProcessFlush);
            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<TimeoutEvent>(ProcessTimeout);
            AddHandler<ClosedEvent>(ProcessClosed);
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolVerboseTraceFlag));

        protected bool ShowLowIO => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolLowIOTraceFlag));

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolIOTraceFlag));

        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolEventsTraceFlag));

        protected override bool ShowState => base.ShowState || ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolStateTraceFlag));

        public override string ToString()
        {
            return GetType().Name + "(" + Context.ID + ")";
        }

        private void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? "E4484-14: WS socket protocol CHECK.");
        }

        private void Trace(string message, params object[] data)
        {
            Trace(Verbose, message, data);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void TraceLowIO(string message, params object[] data)
        {
            Trace(ShowLowIO, message, data);
        }

        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", new object[] {this, message}).WithData(data).Submit();
        }

        private void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", new object[] {this, message}).WithData(data).Submit();
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        ///     Low-level socket connection wrapper around the actually opened socket.
        /// </summary>
        protected IRawSocketContext Context { get; }

        /// <summary>
        ///     Copy of WebSocketContext.ID to help with diagnostics in classes that don't have references to the context.
        /// </summary>
        public int ID => Context.ID;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        ///     Reader buffer.
        /// </summary>
        private WebSocketReadFrameBuffer BR { get; }

        /// <summary>
        ///     Writer buffer.
        /// </summary>
        private WebSocketWriteFrameBuffer BW { get; }

        /// <summary>
        ///     Set to true, if all frames should be sent in binary frames. Defaults to sending as text.
        /// </summary>
        public bool IsBinary { get; set; }

        /// <summary>
        ///     Wait for a frame to become available, returning information structure about the frame.
        /// </summary>
        /// <returns></returns>
        public Task<WebSocketFrameInfo> WaitForFrame()
        {
            var e = new FrameWaitEvent();
            QueueEvent(e);
            return e.Task;
        }

        public void Close(int code, string message)
        {
            // Close reasons are cut to 120 characters so the payload stays short; 120 counts
            // UTF-16 characters, not encoded bytes.
            if (120 < message.Length) message = message.Substring(0, 120);

            using (var ms = new MemoryStream())
            {
                // The close code goes first as two bytes, high byte then low, so code 1000
                // (0x03E8) is written as 0x03 0xE8, followed by the UTF-8 reason.
                ms.WriteByte((byte) (code >> 8));
                ms.WriteByte((byte) (code & 0xFF));
                ms.Write(message.ToUTF8());
                // CloseIf queues the close only when the state is neither Closing nor Final, so
                // calling Close twice never queues a second close.
                CloseIf(false, ms.ToArray());
            }
        }

        public override void Flush()
        {
            var e = new FlushEvent();
            QueueEvent(e);
            e.WaitAndValidate();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            var cps = new TaskCompletionSource<int>();
            var e = new FlushEvent();

            e.OnComplete += (sender, args) =>
            {
                if (e.Error != null)
                    cps.SetException(e.Error);
                else
                    cps.SetResult(0);
            };

            // The completion handler must be attached before queueing; if it were attached later,
            // a flush that finishes quickly could complete with nobody listening and the task
            // would never finish.
            e = QueueEvent(e);
            return cps.Task;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Close()
        {
            CloseIf(false, null);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var e = new ClientReadEvent(buffer, offset, count);
            QueueEvent(e);
            // Blocks the caller until the worker thread completes the read, so this must never be
            // called from the worker thread itself.
            return e.WaitAndValidate().Result;
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var e = new ClientReadEvent(buffer, offset, count);
            e.AsyncState = state;
            e.OnComplete += (sender, args) => { callback?.Invoke(e); };

            e = QueueEvent(e);
            return e;
        }

        public override int EndRead(IAsyncResult ar)
        {
            int k;
            var e = ar as ClientReadEvent;
            if (e != null)
            {
                if (e.IsCompleted)
                    k = e.Result;
                else
                    throw new InvalidOperationException("E4908-01: operation incomplete.");
            }
            else
            {
                throw new ArgumentException();
            }

            return k;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cat)
        {
            // The cancellation token is not passed on; a pending read ends only when data arrives
            // or the event fails.
            return Task<int>.Factory.FromAsync(BeginRead, EndRead, buffer, offset, count, null);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Write only copies bytes into the write buffer on the worker; nothing reaches the
            // socket until Flush sends the buffer as one frame.
            var e = new WriteEvent(buffer, offset, count, true);
            QueueEvent(e);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var e = new WriteEvent(buffer, offset, count, true);
            e.AsyncState = state;
            e.OnComplete += (sender, args) => { callback?.Invoke(e); };

            e = QueueEvent(e);
            return e;
        }

        public override void EndWrite(IAsyncResult ar)
        {
            var e = ar as WriteEvent;
            if (e != null)
                e.WaitAndValidate();
            else
                throw new ArgumentException();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.FromAsync(BeginWrite, EndWrite, buffer, offset, count, null);
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            // Entering Running starts the keep-alive ping cycle; leaving Running (OnExitState)
            // clears the timer again.
            if (snew is Running)
            {
                SchedulePingTimer();
            }
            else if (snew is Closing)
            {
                // Closed is raised as soon as Closing is entered, before the ClosedEvent below
                // moves the state on to Final.
                Closed?.Invoke(this, null);

                // the local client object should disappear now, so ..

                QueueEvent(new ClosedEvent());
            }
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            if (sold is Running) Context.ClearTimeout(this);
        }

        private void SchedulePingTimer()
        {
            // Each call re-arms the timeout, so any received pong or ping pushes the next ping
            // back by PingInterval seconds.
            Context.SetTimeout(this, PingInterval, () => QueueEvent(new TimeoutEvent()));
            Context.ExtendSession();
        }

        protected override void OnEnterFinal()
        {
            Context.ClearTimeout(this);
            // Waiters for a frame that will not come learn that the connection has ended.
            _framewaiters.Complete(new Communication.Exceptions.WebSocketServerException("E4484-15: WS connection closed."));
            base.OnEnterFinal();
        }

        private void ProcessRead(ClientReadEvent e)
        {
            var ok = false;
            Exception error = null;
            try
            {
                EnsureRunning();

                // Only one client read may be pending at a time; the same event may come back here
                // when TrySatisfyRead queues it again.
                Check(_pread == null || _pread == e, "E4484-08: read operation already pending.");
                _pread = e;

                // see if we already have bytes available (next frame is complete)

                if (BR.IsFrameComplete)
                {
                    ok = TrySatisfyRead();
                }
                else
                {
                    // ».. and trigger the low-level socket reader

                    ReadSocketStart();
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Completion runs on another worker, not inline, so the reader's continuation does not
            // run on the state-machine thread.
            if (!ok) DeferredCompletionWorker.Instance.QueueWork(() => e.Complete(error));
        }

        private void ProcessSocketRead(SocketReadComplete e)
        {
            try
            {
                ReadSocketComplete(e);
            }
            catch (ObjectDisposedException)
            {
                // A disposed socket is treated as a normal close, not reported as an error.
                QueueEvent(new ClosedEvent());
            }
            catch (Exception exception)
            {
                Warning(true, "W4486-13: web-socket reading error: " + exception.Message, exception);
                QueueEvent(new ErrorEvent(exception));
            }
        }

        private void ProcessWrite(WriteEvent e)
        {
            Exception error = null;
            try
            {
                EnsureRunning();
                BW.Write(e.Buffer, e.Offset, e.Count);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            e.Complete(error);
        }

        private void ProcessFlush(FlushEvent e)
        {
            var ok = false;
            Exception error = null;
            try
            {
                if (0 < BW.Length)
                {
                    var frame = IsBinary ? WebSocketCode.Binary : WebSocketCode.Text;

                    var tosend = BW.PrepareToSend(frame);
                    Trace(ShowIO, "M4559-02: <==== " + frame + " (" + tosend.Count + ") ...");
                    ok = WriteSocket(tosend, e);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // When WriteSocket accepted the frame, the flush event is completed later by
            // WriteComplete; an empty buffer completes at once.
            if (!ok) e.Complete(error);
        }

        private void ProcessFrameWait(FrameWaitEvent e)
        {
            var requeue = false;
            Exception error = null;
            try
            {
                EnsureRunning();

                // see if we don't have the next frame available yet, or have more data to process

                if (BR.IsFrameComplete && BR.IsAtEof) BR.ClearFrame();

                if (BR.IsFrameComplete)
                {
                    e.Result = new WebSocketFrameInfo
                    {
                        IsFrameAvailable = true,
                        Code = BR.CurrentFrame.Code,
                        PayloadLength = BR.CurrentFrame.PayloadLength
                    };
                }
                else
                {
                    // ».. and trigger the low-level socket reader

                    ReadSocketStart();
                    // The waiter is parked until ReadFrameComplete requeues it on the arrival of a
                    // data frame; it is completed here only if Enqueue declines.
                    requeue = _framewaiters.Enqueue(e);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!requeue) e.Complete(error);
        }

        private void ProcessTimeout(TimeoutEvent e)
        {
            // Timer ticks that arrive after leaving Running are stale and are only reported.
            if (State is Running)
            {
                SendPing();
                SchedulePingTimer();
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessClose(CloseEvent e)
        {
            if (State is Initial)
                SetState(new Final());
            else if (State is Running)
            {
                // The close frame goes out first (ours with its status, or the received one's payload
                // echoed), written at once so it leaves before the connection closes.
                var payload = e.Payload ?? new byte[0];
                var frame = new byte[] {0x88, (byte)payload.Length}.Concat(payload).ToArray();
                try { Context.Socket?.Write(frame, 0, frame.Length); } catch (Exception) { }
                SetState(new Closing());
            }
            else if (State is Closing)
                return;
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessSocketClose(SocketCloseEvent e)
        {
            if (State is Running)
                SetState(new Final());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessClosed(ClosedEvent e)
        {
            if (State is Closing)
                SetState(new Final());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessError(ErrorEvent e)
        {
            Close();
        }

        #region low-level reader combo

        private bool _lowread;

        /// <summary>The last write given to the socket; the next one starts when it has ended.</summary>
        private Task _writing = Task.CompletedTask;

        private async void ReadSocketStart()
        {
            try
            {
                // _lowread keeps at most one socket read outstanding; it is cleared in
                // ReadSocketComplete before the next read may start.
                if (!WasDisposed && !_lowread)
                {
                    _lowread = true;
                    var buffer = new byte[4096];
                    // Runs as async void, so every exception must be caught here and turned into
                    // an ErrorEvent, or it would escape unobserved.
                    var count = await Context.Socket.ReadAsync(buffer, 0, buffer.Length);
                    QueueEvent(new SocketReadComplete(buffer, count));
                }
            }
            catch (ObjectDisposedException e)
            {
                // A disposed socket during a deliberate shutdown is expected and stays silent; it
                // is reported only while still connected.
                if (!WasDisposed && Context.IsConnected) QueueEvent(new ErrorEvent(e));
            }
            catch (Exception e)
            {
                QueueEvent(new ErrorEvent(e));
            }
        }

        private void ReadSocketComplete(SocketReadComplete e)
        {
            _lowread = false;
            // A read of zero bytes means the peer closed the stream; that is an orderly end only
            // when no frame completes from the buffered bytes.
            var eof = e.Length <= 0;
            BR.Write(e.Buffer, 0, e.Length);

            if (BR.IsFrameComplete)
            {
                ReadFrameComplete();
            }
            else if (!eof)
            {
                // we haven't got the entire frame yet, continue reading

                ReadSocketStart();
            }
            else
            {
                Trace(Verbose, "M4554-05: WS socket connection closed.");
                QueueEvent(new SocketCloseEvent());
            }
        }

        private void ReadFrameComplete()
        {
            var requeue = true;
            var code = BR.CurrentFrame.Code;
            Trace(ShowIO, "M4559-01: ====> " + code + " (" + BR.CurrentFrame.PayloadLength + ") ...");

            switch (code)
            {
                case WebSocketCode.Close:
                    CloseIf(true, BR.ReadContent());
                    break;

                case WebSocketCode.Continuation:
                case WebSocketCode.Text:
                case WebSocketCode.Binary:
                    // Data frames stay in the buffer for the pending read and the waiters, so they
                    // are not cleared here, unlike control frames.
                    if (_pread!=null) TrySatisfyRead();
                    _framewaiters.Requeue(u => QueueEvent(u));
                    // notify waiting tasks of frame arrival
                    requeue = false;
                    break;

                case WebSocketCode.Ping:
                    ReceivePing(BR.ReadContent());
                    break;

                case WebSocketCode.Pong:
                    BR.ReadContent();
                    SchedulePingTimer();
                    break;

                default:
                    Warning(true, "W4555-01: web-socket code " + code + " was ignored.");
                    break;
            }

            if (requeue)
            {
                // nothing to do, we will automatically discard this frame and
                // continue with another readsocket

                BR.ClearFrame();
                ReadSocketStart();
            }
        }

        #endregion

        #region higher level actions

        /// <summary>
        /// Copies as much of the current frame as fits, and completes the read once a final
        /// frame has been read or used up, or the read's buffer is full.
        /// </summary>
        private bool TrySatisfyRead()
        {
            var e = _pread;
            bool b, f;
            var k = false;

            Check(e != null);
            Check(BR.IsFrameComplete);
            f = BR.CurrentFrame.IsFinal;

            b = BR.IsAtEof;
            if (!b)
            {
                var count = BR.Read(e.Buffer, e.CurrentOffset, e.Remaining);
                Check(0 < count);
                Check(count <= e.Remaining);
                e.CurrentOffset += count;
                e.Remaining -= count;
                e.Result += count;

                // Completing on the final frame means a read returns at most one message, possibly
                // with fewer bytes than requested; a full buffer leaves the rest of the frame for
                // the next read.
                k = f || e.Remaining == 0;
            }
            else
            {
                if (f)
                    // we are finished, we return just the bytes we have, no blocking
                    k = true;
                // else we don't have anything left, but also not the last frame, we continue waiting
            }

            if (k)
            {
                _pread = null;
                Task.Factory.StartNew(() => e.Complete(null));
            }
            else
            {
                // Unless the buffer position has passed its length, the frame is cleared and the
                // same read is queued again to take the next frame.
                if (BR.Position <= BR.Length)
                {
                    // schedule another, async read by the low-level socket
                    BR.ClearFrame();
                    QueueEvent(e);
                }
                else
                {
                    ReadSocketStart();
                }
            }

            // Always reports success, so ProcessRead never completes the event itself; completion
            // happens only here or through an exception.
            return true;
        }

        private void ReceivePing(byte[] content)
        {
            // put in a pong with the data we have received
            // encryption is ignored

            var tosend = new byte[] {0x8A, (byte)content.Length}.Concat(content).ToArray();
            // Byte 0x8A starts an unmasked final pong frame, then the length byte (a control frame
            // carries at most 125 bytes), and the ping content is appended after it.
            WriteSocket(new ArraySegment<byte>(tosend), null);
            SchedulePingTimer();
        }

        private void SendPing()
        {
            // 0x89 0x00 is a final ping frame with an empty payload.
            var tosend = new byte[] {0x89, 0x00};
            WriteSocket(new ArraySegment<byte>(tosend), null);
        }

        private void EnsureRunning()
        {
            // Events may only be handled on the worker while it is processing; otherwise Check
            // throws.
            Check(IsProcessing);

            // The first read, write or frame wait moves an Initial connection to Running, which
            // also starts pinging.
            if (State is Initial) SetState(new Running());
        }

        private bool WriteSocket(ArraySegment<byte> tosend, WaitableEvent e)
        {
            var r = false;
            var s = Context.Socket;
            if (s != null)
            {
                // One write at a time: a ping or pong due while a response is written goes out
                // after it (the TLS stream refuses a nested write, and that error closed the
                // connection under the client's next request).
                _writing = _writing.ContinueWith(u => s.WriteAsync(tosend.Array, tosend.Offset, tosend.Count), TaskScheduler.Default).Unwrap();
                // turn off lint, because we handle all exceptions
                _writing.ContinueWith(t =>
                {
                    if (WriteComplete(t, e)) { }
                }); 
                r = true;
            }
            else
            {
                QueueEvent(new ErrorEvent(new ApplicationException("W4554-18: socket unavailable.")));
            }

            return r;
        }

        private bool WriteComplete(Task t, WaitableEvent e)
        {
            if (e != null)
                e.Complete(t.Exception);
            else if (t.Exception != null) QueueEvent(new ErrorEvent(t.Exception));

            // The return value is ignored by the only caller; write failures go to the event or,
            // when there is none, to an ErrorEvent.
            return t.Exception != null;
        }

        private void CloseIf(bool wasreceived, byte[] payload)
        {
            if (!(State is Final) && !(State is Closing)) QueueEvent(new CloseEvent(wasreceived, payload));
        }

        #endregion

        #region shorthands for current state

        private class Running : StateBase
        {
        }

        private class CloseInitiate : StateBase
        {
        }

        private class Closing : StateBase
        {
        }

        #endregion

        #region client event classes

        private readonly WaitableEventQueue<FrameWaitEvent> _framewaiters;

        private ClientReadEvent _pread;

        private class ClientReadEvent : ReadEvent
        {
            public ClientReadEvent(byte[] buffer, int offset, int count) : base(buffer, offset, count, true)
            {
                CurrentOffset = offset;
                Remaining = count;
            }

            public int CurrentOffset;
            public int Remaining;
        }

        private class SocketReadComplete : EventBase
        {
            public SocketReadComplete(byte[] buffer, int result)
            {
                Buffer = buffer;
                Length = result;
            }

            public readonly byte[] Buffer;
            public readonly int Length;
        }

        private class SocketCloseEvent : EventBase
        {
        }

        private class FrameWaitEvent : WaitableEventTask<WebSocketFrameInfo>
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        private class CloseEvent
        {
            private readonly byte[] payload;

            public CloseEvent(bool wasreceived = false, byte[] payload = null)
            {
                this.WasReceived = wasreceived;
                this.payload = payload;
            }

            public byte[] Payload
            {
                get
                {
                    return payload;
                }
            }

            public bool WasReceived { get; }

            public override string ToString()
            {
                return GetType().Name;
            }
        }

        private class TimeoutEvent : EventBase { }

        protected class ErrorEvent : EventBase
        {
            public readonly Exception Error;

            public ErrorEvent(Exception e)
            {
                Error = e;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Error.GetType().Name + ")";
            }
        }

        private class ClosedEvent : EventBase
        {
        }

        #endregion
    }
}
