/*
 * Runs one TCP connection as an event-driven state machine: an outbound instance connects to EP,
 * an inbound one starts from an accepted TcpClient, and both then authenticate before carrying
 * traffic through a protected stream. Async callbacks only queue events, and the handlers
 * registered in the constructor do the work. Every frame on the wire is a 4-byte length header in
 * BitConverter byte order, followed by that many payload bytes. Received bytes collect in
 * _readbuffer, and ReadDisassemble splits them into frames that go either to the authentication
 * context or into PIO. Outgoing data from PIO or the handshake collects in _writebuffer behind a
 * header placeholder, and RawWriteStart sends it.
 */
#define VERBOSE
#undef VERBOSE

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Common;
using COR = Common.Stateful.StatefulObject;
using SSA = BRIVOTEC.Network.Sockets.Abstract;
using NPR = Common.Log;
using AAA = BRIVOTEC.Security.Abstract;
using DIA = BRIVOTEC.Diagnostics;

namespace BRIVOTEC.Network.Sockets
{
    class ProtectedSocketConnector : SSA.SocketConnector
    {
        /// <summary>
        /// Created on first use through ValidateAC; Cleanup drops it once it exists, so the next
        /// access builds a fresh context.
        /// </summary>
        protected AAA.IAuthenticationContext AC => _ac.Value;

        public override TcpClient C => _tcpc;

        /// <summary>
        /// Final is entered only with no read or write outstanding, so streams are not released
        /// under pending I/O.
        /// </summary>
        protected override Boolean CanEnterFinal => base.CanEnterFinal && null == _readar && null == _writear;

        protected IPEndPoint EP { get; }

        protected sealed override Stream IO => PIO;

        public override Boolean IsInbound { get; }

        private AAA.ProtectedStream PIO => _pio.Value;

        private Stream RawIO => _rawio.Value;

        public override Object RemoteEP => EP;

        protected Security.ISecurityProvider Security { get; }

        private const Int32 HeaderByteSize = 4;

        private TcpClient _tcpc;

        private Lazy<Stream> _rawio;

        private Lazy<AAA.ProtectedStream> _pio;

        private Lazy<AAA.IAuthenticationContext> _ac;

        /// <summary>
        /// Always starts with a 4-byte header slot, so a length of 4 means nothing is waiting to be
        /// sent.
        /// </summary>
        private readonly MemoryStream _writebuffer;

        /// <summary>
        /// Holds received bytes that have not yet been consumed as complete frames.
        /// </summary>
        private readonly MemoryStream _readbuffer;

        /// <summary>
        /// Non-null while a BeginWrite is outstanding; at most one write runs at a time.
        /// </summary>
        private IAsyncResult _writear;

        /// <summary>
        /// Non-null while a BeginRead is outstanding; handlers check it so that only one read runs
        /// at a time.
        /// </summary>
        private IAsyncResult _readar;

        // - CTOR

        private ProtectedSocketConnector(INetworkAdapter adapter, Security.ISecurityProvider security) : base(adapter)
        {
            Security = security ?? throw new ArgumentNullException(nameof(security));
            _readbuffer = new MemoryStream();
            _writebuffer = new MemoryStream();
            // Sets up the lazy factories; both public constructors then replace the TcpClient it
            // creates.
            InvalidateConnection();
            // Puts the header placeholder in place before any frame data is appended.
            WriteBufferReset();

            AddHandler<AuthenticateStartEvent>(ProcessAuthenticateStart);
            AddHandler<AuthenticateCompleteEvent>(ProcessAuthenticateComplete);
            AddHandler<RawWriteStartEvent>(ProcessRawWriteStart);
            AddHandler<RawWriteCompleteEvent>(ProcessRawWriteComplete);
            AddHandler<RawReadStartEvent>(ProcessRawReadStart);
            AddHandler<RawReadCompleteEvent>(ProcessRawReadComplete);
            AddHandler<RawClosedEvent>(ProcessRawClosed);
            AddHandler<ProtectedDataAvailableEvent>(ProcessReadProtected);
            AddHandler<ProtectedBufferAvailableEvent>(ProcessWriteProtected);
        }

        public ProtectedSocketConnector(INetworkAdapter adapter, Security.ISecurityProvider security, IPEndPoint ep) : this(adapter, security)
        {
            EP = ep;
            _tcpc = new TcpClient();
            IsInbound = false;
        }

        public ProtectedSocketConnector(INetworkAdapter adapter, Security.ISecurityProvider security, TcpClient c) : this(adapter, security)
        {
            _tcpc = c ?? throw new ArgumentNullException(nameof(c));
            // The as-cast leaves EP null if the remote endpoint is not an IPEndPoint.
            EP = c.Client.RemoteEndPoint as IPEndPoint;
            IsInbound = true;
        }

        public override String ToString() => $"PSC({_sequence}, {(IsInbound ? "in" : "out")})";

        // - TRACE

        protected Boolean ShowRawIO => Common.ClassTrace.IsTraceEnabled(typeof(DIA.ProtectedSocketConnectorIOTraceFlag));

        protected Boolean ShowSecurity => Common.ClassTrace.IsTraceEnabled(typeof(DIA.ProtectedSocketConnectorSecurityTraceFlag));

        [Conditional("DEBUG")]
        protected void TracePDU(String message) => Trace(ShowRawIO, message);

        // - CONNECTION

        private void Cleanup(Boolean final = false)
        {
            if (null != _tcpc)
            {
                _tcpc.Close();
                _tcpc = null;
            }

            // The context, the protected stream and the raw stream each get different treatment,
            // and only a final cleanup releases the protected and raw stream objects.
            if (_ac != null && _ac.IsValueCreated) _ac = null;

            if (_pio != null && _pio.IsValueCreated) _pio.Value.Close();
            if (final && _pio != null) _pio = null;

            if (final && _rawio != null && _rawio.IsValueCreated)
            {
                _rawio.Value.Close();
                _rawio = null;
            }
        }

        private void InvalidateConnection()
        {
            Cleanup(true);
            _tcpc = new TcpClient();
            _ac = new Lazy<AAA.IAuthenticationContext>(ValidateAC);
            _pio = new Lazy<AAA.ProtectedStream>(ValidatePIO);
            _rawio = new Lazy<Stream>(ValidateRawIO);
            Trace(ShowSecurity, $"M4049-15: connection invalidated.");
        }

        private AAA.ProtectedStream ValidatePIO()
        {
            // The protected stream is built over AC, so asking for PIO also forces the
            // authentication context to exist.
            AAA.ProtectedStream pio = Security.CreateProtectedStream(AC, IsInbound);
            // Stream notifications become queued events, so the handlers run through the state
            // machine rather than inside the stream's callback.
            pio.DataAvailable += (sender, args) => QueueEvent(new ProtectedDataAvailableEvent());
            pio.BufferAvailable += (sender, args) => QueueEvent(new ProtectedBufferAvailableEvent());
            Trace(ShowRawIO, $"M4049-13: using [{pio}].");
            return pio;
        }

        /// <summary>
        /// Uses whatever C is current when first asked, which after InvalidateConnection is the
        /// freshly created TcpClient.
        /// </summary>
        private Stream ValidateRawIO() => C.GetStream();

        private AAA.IAuthenticationContext ValidateAC()
        {
            // The context plays the client role when the connection is outbound.
            AAA.IAuthenticationContext ac = Security.CreateAuthenticationContext(!IsInbound);
            Trace(ShowSecurity, $"M4056-12: authentication {(IsInbound ? "server" : "client")} context [{ac}] created.");
            return ac;
        }

        // - LOGIC

        protected override void OnEnterState(COR.StateBase snew)
        {
            base.OnEnterState(snew);
            // Entering Authenticating starts the handshake.
            if (snew is Authenticating s) AuthenticationInitiate();
        }

        protected override Boolean OnResetOutgoing()
        {
            // Replaces the client, the streams and the context, so an outgoing retry starts from a
            // new socket.
            InvalidateConnection();
            return base.OnResetOutgoing();
        }

        protected override void OnEnterTerminating()
        {
            // A non-final cleanup closes the socket and the protected stream but keeps the raw
            // stream object until the final state.
            Cleanup();
            base.OnEnterTerminating();
        }

        protected override void OnEnterFinal()
        {
            Cleanup(true);
            base.OnEnterFinal();
        }

        private void ProcessAuthenticateStart(AuthenticateStartEvent e)
        {
            try
            {
                if (State is SSA.Connector.Connecting s)
                    SetState(new Authenticating(s)); else
                    ReportUnhandledEvent(e);
            }
            catch (System.Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
        }

        private void ProcessAuthenticateComplete(AuthenticateCompleteEvent e)
        {
            if (State is Authenticating s)
            {
                // Returns to the Connecting state that preceded authentication.
                SetState(s.Previous);
                LinkStart();
                try
                {
                    // During authentication ReadDisassemble stops after one frame, so this call
                    // processes any bytes that arrived together with the last handshake frame.
                    ReadDisassemble();
                }
                catch (Exception x)
                {
                    QueueEvent(new SSA.Connector.ErrorEvent(x));
                }
            }
            else ReportUnhandledEvent(e);
        }

        private void ProcessRawWriteStart(RawWriteStartEvent e)
        {
            RawWriteStart();
        }

        private void ProcessRawWriteComplete(RawWriteCompleteEvent e)
        {
            // A successful write lets the next buffered data go out and pulls more output from the
            // protected stream.
            if (RawWriteComplete(e))
            {
                RawWriteStart();
                ProtectedReadToBuffer();
            }
            // A finished write may have been the last thing blocking the final state.
            if (State is SSA.Connector.Terminating) TryEnterFinal();
        }

        private void ProcessRawReadStart(RawReadStartEvent e)
        {
            if (null == _readar)
                RawReadBegin(); else
                ReportUnhandledEvent(e);
        }

        private void ProcessRawReadComplete(RawReadCompleteEvent e)
        {
            RawReadComplete(e);
            // Keeps exactly one read outstanding while the connection is live.
            if (State is SSA.Connector.Connecting || State is SSA.Connector.Ready || State is Authenticating)
                RawReadBegin(); else
            if (State is SSA.Connector.Terminating) TryEnterFinal(); else
                ReportUnhandledEvent(e);
        }

        private void ProcessRawClosed(RawClosedEvent e)
        {
            // An end of stream during termination just retries the final state; in any other live
            // state it becomes a close request.
            if (State is SSA.Connector.Terminating)
                TryEnterFinal(); else
            if (State is COR.Final) return; else
                QueueEvent(new SSA.Connector.CloseEvent());
        }

        private void ProcessWriteProtected(ProtectedBufferAvailableEvent e)
        {
            // Starts a read if none is outstanding.
            if (null == _readar) RawReadBegin();
        }

        private void ProcessReadProtected(ProtectedDataAvailableEvent e)
        {
            if (State is SSA.Connector.Connecting || State is SSA.Connector.Ready)
                ProtectedReadToBuffer(); else
            if (State is SSA.Connector.Closing) return; else
                ReportUnhandledEvent(e);
        }

        protected override void OnInitialize()
        {
            // An inbound socket is already connected, so it goes straight to authentication; an
            // outbound one first connects asynchronously.
            if (IsInbound)
                QueueEvent(new AuthenticateStartEvent());
            else C.BeginConnect(EP.Address, EP.Port, ConnectCompleted, null);
        }

        // - AUTHENTICATION

        private void AuthenticationInitiate()
        {
            if (!IsInbound)
            {
                // The client opens the handshake by calling Transact with no input; when the
                // result is null, no frame is sent.
                Byte[] data = AC.Transact(null);
                if (null != data) WriteFrameData(data, 0, data.Length);
            }

            // Both roles then wait for the peer's frames.
            QueueEvent(new RawReadStartEvent());
        }

        private void AuthenticationReceiveData(Int32 payload)
        {
            try
            {
                // On entry the read position sits just past the frame header, so this reads
                // exactly the frame's payload.
                Byte[] data = new Byte[payload];
                _readbuffer.Read(data, 0, payload);
                Byte[] response = AC.Transact(data);
                // The completion event is queued before the final response is written, but
                // WriteFrameData starts sending at once, so that token goes out before the state
                // changes.
                if (AC.IsAuthenticated)
                    QueueEvent(new AuthenticateCompleteEvent()); else
                {
                    // Not authenticated and no error means the handshake expects another frame.
                    Exception x = AC.Error;
                    if (null != x) QueueEvent(new SSA.Connector.ErrorEvent(x));
                }
                if (null != response) WriteFrameData(response, 0, response.Length);
            }
            catch (Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
        }

        // - PROTECTED I/O

        private void ProtectedReadToBuffer()
        {
            // Position equals HeaderByteSize only right after WriteBufferReset, so protected
            // output is pulled only when nothing is pending. After 100 bytes are appended,
            // Position is 104, and later calls do nothing until a send resets the buffer.
            if (HeaderByteSize == _writebuffer.Position && (State is SSA.Connector.Connecting || State is SSA.Connector.Ready) && PIO.IsDataAvailable)
            {
                _writebuffer.Seek(0, SeekOrigin.End);
                PIO.ProtectedRead(_writebuffer);
                QueueEvent(new RawWriteStartEvent());
            }
        }

        // - RAW I/O

        private void RawWriteStart()
        {
            Int32 count;
            Byte[] data = null;
            try
            {
                // Sends only when there is payload beyond the header, no write is outstanding and
                // the socket is connected.
                if (HeaderByteSize < _writebuffer.Length && null == _writear && C.Connected)
                {
                    // Fills the header, so a buffer of length 104 gets header 100.
                    WriteBufferPrepare();
                    count = Convert.ToInt32(_writebuffer.Length);
                    data = BP.Allocate(count, "M3036-04-psc-raw-write");
                    _writebuffer.Position = 0;
                    _writebuffer.Read(data, 0, count);
                    // The array travels as AsyncState so RawWriteComplete can hand it to
                    // BP.Release, and clearing data keeps the finally block from releasing it as
                    // well.
                    _writear = RawIO.BeginWrite(data, 0, count, ar => QueueEvent(new RawWriteCompleteEvent(ar, count)), data);
                    data = null;
                    // The bytes already copied into data are dropped from the buffer, leaving only
                    // the empty header.
                    WriteBufferReset();
                }
            }
            catch (Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
            finally
            {
                BP.Release(data);
            }
        }

        private Boolean RawWriteComplete(RawWriteCompleteEvent e)
        {
            Boolean result = true;
            Byte[] buffer = e.AR.AsyncState as Byte[];
            try
            {
                // Cleared before EndWrite, so even a failed completion allows the next write and
                // the final state.
                _writear = null;
                RawIO.EndWrite(e.AR);
            }
            catch (ObjectDisposedException)
            {
                // A disposed stream counts as a completed write, so result stays true.
                ; //io.EndWrite: object disposed
            }
            catch (Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
                result = false;
            }
            finally
            {
                BP.Release(buffer);
            }
            return result;
        }

        private void WriteBufferReset()
        {
            _writebuffer.Position = 0;
            // Writes four zero bytes as the header slot and leaves Position at 4.
            _writebuffer.Write(new Byte[HeaderByteSize]);
            // Truncates any old data after the header.
            _writebuffer.SetLength(HeaderByteSize);
        }

        private void WriteBufferPrepare()
        {
            // The header counts payload bytes only, excluding the 4-byte header itself.
            Int32 length = Convert.ToInt32(_writebuffer.Length) - HeaderByteSize;
            _writebuffer.Position = 0;
            _writebuffer.Write(BitConverter.GetBytes(length), 0, HeaderByteSize);
        }

        private void WriteFrameData(Byte[] data, Int32 offset, Int32 length)
        {
            // Appends to the payload being assembled; if a write is outstanding, RawWriteStart
            // leaves it here for the next send.
            _writebuffer.Seek(0, SeekOrigin.End);
            _writebuffer.Write(data, offset, length);
            RawWriteStart();
        }

        private void RawReadBegin()
        {
            Byte[] buffer = null;
            try
            {
                // Each read takes up to 4096 bytes; larger frames build up over several reads.
                buffer = BP.Allocate(4096, "M4054-11-psc-raw-read");
                // The buffer is passed as AsyncState and released in RawReadComplete, so it is
                // cleared here to skip the finally release.
                _readar = RawIO.BeginRead(buffer, 0, buffer.Length, ar => QueueEvent(new RawReadCompleteEvent(ar)), buffer);
                buffer = null;
            }
            catch (ObjectDisposedException)
            {
                // A disposed stream is treated as the connection closing rather than as an error.
                QueueEvent(new RawClosedEvent());
            }
            catch (Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        private void RawReadComplete(RawReadCompleteEvent e)
        {
            Int32 count;
            Byte[] buffer = e.AR.AsyncState as Byte[];
            try
            {
                _readar = null;
                count = RawIO.EndRead(e.AR);
                // A zero-byte read means the peer closed the stream.
                if (0 < count)
                {
                    // New bytes are appended after any partial frame left by the last pass.
                    _readbuffer.Seek(0, SeekOrigin.End);
                    _readbuffer.Write(buffer, 0, count);
                    ReadDisassemble();
                }
                else QueueEvent(new RawClosedEvent());
            }
            catch (ObjectDisposedException)
            {
                QueueEvent(new RawClosedEvent());
            }
            catch (Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        private void ReadDisassemble()
        {
            Int32 payload;
            Byte[] length = new Byte[HeaderByteSize];
            // Parsing always restarts from the start of the unconsumed bytes.
            _readbuffer.Position = 0;
            while (_readbuffer.Position + HeaderByteSize <= _readbuffer.Length)
            {
                _readbuffer.Read(length, 0, HeaderByteSize);
                payload = BitConverter.ToInt32(length, 0);
                if (payload < 0)
                {
                    QueueEvent(new SSA.Connector.ErrorEvent(new InvalidDataException($"M4055-04: invalid frame length {payload}.")));
                    // A negative length makes the rest unparseable, so every buffered byte is
                    // skipped.
                    _readbuffer.Position = _readbuffer.Length;
                    break;
                }
                // With 10 bytes buffered and a header announcing 8, the boundary is 4 + 8 = 12,
                // which is past 10, so the header is stepped back over and the frame waits for
                // more bytes.
                Int64 boundary = _readbuffer.Position + payload;
                if (boundary <= _readbuffer.Length)
                {
                    Trace(ShowRawIO, $"M4055-03: ~~~~> 0x{HeaderByteSize + payload:X4} bytes.");
                    if (State is Authenticating)
                    {
                        // Only one handshake frame is handled per pass, because the state may
                        // change before the next frame is processed.
                        AuthenticationReceiveData(payload);
                        break;
                    }
                    else PIO.ProtectedWrite(_readbuffer, payload);
                }
                else
                {
                    // Rewinds to the header so the partial frame is kept for the next pass.
                    _readbuffer.Seek(-HeaderByteSize, SeekOrigin.Current);
                    break;
                }
            }
            TruncateLeft(_readbuffer);
        }

        private void ConnectCompleted(IAsyncResult ar)
        {
            try
            {
                // Completes the connect here; authentication starts only after it succeeds.
                C.EndConnect(ar);
                QueueEvent(new AuthenticateStartEvent());
            }
            catch (System.Exception x)
            {
                QueueEvent(new SSA.Connector.ErrorEvent(x));
            }
        }

        // - EVENTS

        private class Authenticating : SSA.Connector.Installing
        {
            /// <summary>
            /// Kept so ProcessAuthenticateComplete can return to the connecting state.
            /// </summary>
            public SSA.Connector.Connecting Previous { get; }

            public Authenticating(SSA.Connector.Connecting previous)
            {
                Previous = previous;
            }
        }

        private class AuthenticateStartEvent : COR.EventBase
        {
            public AuthenticateStartEvent() : base()
            {

            }
        }

        private class AuthenticateCompleteEvent : COR.EventBase
        {
            public AuthenticateCompleteEvent() : base()
            {

            }
        }

        private class RawReadStartEvent : COR.EventBase
        {
            public RawReadStartEvent() : base()
            {
            }
        }

        private class RawReadCompleteEvent : SSA.Connector.TransferEvent
        {
            public RawReadCompleteEvent(IAsyncResult ar) : base(ar)
            {

            }
        }

        private class RawWriteStartEvent : COR.EventBase
        {
            public RawWriteStartEvent() : base()
            {
            }
        }

        private class RawWriteCompleteEvent : SSA.Connector.TransferEvent
        {
            /// <summary>
            /// Byte count of the write, captured when it started.
            /// </summary>
            public readonly Int32 Count;

            public RawWriteCompleteEvent(IAsyncResult ar, Int32 count) : base(ar)
            {
                Count = count;
            }
        }

        private class RawClosedEvent : COR.EventBase
        {
            public RawClosedEvent() : base()
            {
            }
        }

        private class ProtectedDataAvailableEvent : COR.EventBase
        {
            public ProtectedDataAvailableEvent() : base()
            {
            }
        }

        private class ProtectedBufferAvailableEvent : COR.EventBase
        {
            public ProtectedBufferAvailableEvent() : base()
            {

            }
        }
    }
}
