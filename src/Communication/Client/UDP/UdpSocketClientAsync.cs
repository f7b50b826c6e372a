/*
 * A UDP client that runs all socket work through an event state machine. Public calls
 * (BeginReceive, BeginSend, Close, Dispose) and socket callbacks only queue events, and the
 * handlers registered in the constructor act on them. Receive requests wait in _pendingreceivers
 * and datagrams wait in _receivedqueue; SatisfyReceivers pairs them first-in, first-out, and a
 * SocketReceiveStartEvent keeps one ReceiveFromAsync outstanding. Sends leave one at a time, gated
 * by _socketsendar, and each send completion starts the next. A socket error records Error and
 * queues a close, which fails every waiting receiver and sender with UdpConnectionClosedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Common;

namespace Communication.Client.UDP
{
    public class UdpSocketClientAsync : IUdpSocketClient, IDisposable
    {
        #region Events

        /// <summary>
        /// Base for events that only drive the machine; ToString gives the type name shown in the
        /// ShowEvents debug log.
        /// </summary>
        abstract class UdpSocketClientEvent
        {
            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// Base for events handed back to callers; they finish through Complete(error), which sets
        /// IsCompleted and Error and raises OnComplete.
        /// </summary>
        abstract class UdpSocketClientWaitableEvent : WaitableEvent
        {
            public override string ToString() => GetType().Name;
        }

        class SocketReceiveStartEvent : UdpSocketClientEvent
        {
        }

        /// <summary>
        /// Carries one received datagram's bytes and its sender from the socket callback to the
        /// machine.
        /// </summary>
        class SocketReceiveCompleteEvent : UdpSocketClientEvent
        {
            public readonly SocketAsyncEventArgs Args;
            public byte[] Data;
            public EndPoint Remote;
            public SocketReceiveCompleteEvent(SocketAsyncEventArgs ar)
            {
                Args = ar;
            }
            public SocketReceiveCompleteEvent(byte[] data, EndPoint remote)
            {
                Data = data;
                Remote = remote;
            }
        }

        class SocketSendCompleteEvent : UdpSocketClientEvent
        {
            public readonly IAsyncResult AR;
            /// <summary>
            /// Recovers the SendEvent that SatisfySenders passed as the state argument of
            /// BeginSendTo.
            /// </summary>
            public SendEvent Previous => (SendEvent)AR.AsyncState;
            public SocketSendCompleteEvent(IAsyncResult ar)
            {
                AR = ar;
            }
        }

        class SocketErrorEvent : UdpSocketClientEvent
        {
            public readonly Exception Error;
            public SocketErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Returned by BeginReceive as the caller's IAsyncResult. SatisfyReceivers fills Data and
        /// Remote before completing it. AsyncWaitHandle is null, so callers learn of completion
        /// only through the completion callback or IsCompleted.
        /// </summary>
        class ReceiveEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            public byte[] Data;
            public IPEndPoint Remote;
            public object AsyncState { get; }
            public ReceiveEvent(object state)
            {
                AsyncState = state;
            }
            public WaitHandle AsyncWaitHandle => null;
            public bool CompletedSynchronously => false;
        }

        /// <summary>
        /// Returned by BeginSend as the caller's IAsyncResult; Length is filled from EndSendTo
        /// before completion.
        /// </summary>
        class SendEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            public byte[] Data;
            public EndPoint Remote;
            public int Length;
            public object AsyncState { get; }
            public SendEvent(byte[] data, EndPoint remote, object state)
            {
                Data = data;
                Remote = remote;
                AsyncState = state;
            }
            public WaitHandle AsyncWaitHandle => null;
            public bool CompletedSynchronously => false;
        }

        class CloseEvent : UdpSocketClientEvent
        {
        }

        #endregion Events

        #region IAsyncResult

        abstract class AsyncResult : IAsyncResult
        {
            public bool IsCompleted { get; set; }
            public WaitHandle AsyncWaitHandle { get; }
            public object AsyncState { get; }
            public bool CompletedSynchronously { get; set; }
        }

        class ReceiveAsyncResult : AsyncResult
        {
        }

        class SendAsyncResult : AsyncResult
        {
        }

        #endregion IAsyncResult

        #region Machine

        class Machine : EventStateMachine<object, object>
        {
            UdpSocketClientAsync Parent { get; }
            public Machine(UdpSocketClientAsync parent) : base(initial: null)
            {
                Parent = parent;
            }
            /// <summary>
            /// Runs after each processed event and logs it with this client's ToString when
            /// ShowEvents is true.
            /// </summary>
            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (Parent.ShowEvents)
                {
                    Log.Debug("[{0,-40}] ----- [{1}]", Parent, e);
                }
            }
        }
        readonly Machine _machine;

        /// <summary>
        /// Returns the queued event so a caller can also hand it out as an IAsyncResult.
        /// </summary>
        protected E QueueEvent<E>(E e)
        {
            _machine.QueueEvent(e);
            return e;
        }
        protected void AddHandler<E>(Action<E> action)
        {
            _machine.AddHandler(action);
        }
        protected bool IsEventProcessing => _machine.IsProcessing;

        #endregion Machine
        #region API

        Socket _socket;
        public Socket Client => _socket;

        /// <summary>
        /// The result of the one BeginSendTo in flight, or null when no send is outstanding;
        /// SatisfySenders starts a send only while this is null.
        /// </summary>
        IAsyncResult _socketsendar;
        /// <summary>
        /// A 16384-byte buffer that every ReceiveFromAsync fills through _sargs, so each datagram
        /// is extracted from it before the next receive is issued.
        /// </summary>
        readonly byte[] _receivebuffer;
        readonly WaitableEventQueue<ReceiveEvent> _pendingreceivers;
        readonly Queue<SocketReceiveCompleteEvent> _receivedqueue;
        readonly Queue<SendEvent> _pendingsenders;
        readonly SocketAsyncEventArgs _sargs;
        /// <summary>
        /// Written on the socket callback thread and read by the receive-start handler, so it is
        /// volatile; true while a ReceiveFromAsync is outstanding.
        /// </summary>
        volatile bool _isreceiving;

        Exception _error;

        public Exception Error => _error;

        bool _wasclosed = false;

        public IPEndPoint LocalEndPoint => _socket.LocalEndPoint as IPEndPoint;

        public object Owner { get; set; } // to help with debugging/logging

        public UdpSocketClientAsync()
        {
            _machine = new Machine(this);

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _pendingreceivers = new WaitableEventQueue<ReceiveEvent>();
            _receivedqueue = new Queue<SocketReceiveCompleteEvent>();
            _pendingsenders = new Queue<SendEvent>();

            _receivebuffer = new byte[16384];
            _sargs = new SocketAsyncEventArgs();
            // ReceiveFromAsync needs RemoteEndPoint set to an endpoint of the socket's address
            // family; IPv4 Any:0 accepts any sender.
            _sargs.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            _sargs.Completed += ReceiveCompletedCallback;
            _sargs.SetBuffer(_receivebuffer, 0, _receivebuffer.Length);

            AddHandler<SocketReceiveStartEvent>(ProcessSocketReceiveStart);
            AddHandler<SocketReceiveCompleteEvent>(ProcessSocketReceiveComplete);
            AddHandler<SocketSendCompleteEvent>(ProcessSocketSendComplete);
            AddHandler<SocketErrorEvent>(ProcessSocketError);

            AddHandler<ReceiveEvent>(ProcessReceive);
            AddHandler<SendEvent>(ProcessSend);
            AddHandler<CloseEvent>(ProcessClose);
        }

        protected virtual bool ShowEvents => false;
        protected virtual bool ShowIO => false;
        protected virtual bool ShowWarnings => true;

        public override string ToString() => "UDPC (" + Owner + ")";

        /// <summary>
        /// Hands already buffered datagrams to waiting receivers first, then starts a receive
        /// unless one is running or the client is closed. ReceiveFromAsync returns false when it
        /// finished synchronously and then raises no Completed event, so the loop handles that
        /// result inline and issues the next receive.
        /// </summary>
        void ProcessSocketReceiveStart(SocketReceiveStartEvent e)
        {
            SatisfyReceivers();

            if (!_wasclosed && !_isreceiving)
            {
                _isreceiving = true;
                while (!_socket.ReceiveFromAsync(_sargs))
                {
                    ReceiveCompleted(null, _sargs, false);
                }
            }
        }

        void ReceiveCompletedCallback(object sender, SocketAsyncEventArgs a)
        {
            ReceiveCompleted(null, _sargs, true);
        }

        /// <summary>
        /// Shared by both completion paths; fromcallback tells them apart. Zero bytes or a non-IP
        /// sender leaves dorestart true. On the callback path it clears _isreceiving and queues a
        /// new start. On the synchronous path the loop in ProcessSocketReceiveStart issues the next
        /// receive itself.
        /// </summary>
        void ReceiveCompleted(object sender, SocketAsyncEventArgs a, bool fromcallback)
        {
            bool dorestart = true;


            if (0 < a.BytesTransferred)
            {
                if (a.RemoteEndPoint is IPEndPoint endpoint)
                {
                    // A new endpoint is built so the queued event does not hold the endpoint
                    // object held by _sargs.
                    IPEndPoint remote = new IPEndPoint(endpoint.Address, endpoint.Port);
                    byte[] data = a.Buffer.Extract(a.Offset, a.BytesTransferred);

                    if (ShowIO)
                        Log.Network("[{0,-30}] UDP ====> {1} {2,5} bytes {3}", Owner, DigestFormatter.To7String(data.ToSHA256()), data.Length, remote);

                    // On the callback path the next receive is started later by
                    // ProcessSocketReceiveComplete queuing a start event, so only the flag is
                    // cleared here.
                    if (fromcallback) _isreceiving = false;
                    QueueEvent(new SocketReceiveCompleteEvent(data, remote));
                    dorestart = false;
                }
                else
                {
                    Log.Restraint("R3561-11: UDP socket remote endpoint unspecified, frame dropped.");
                }
            }

            if (dorestart && fromcallback)
            {
                _isreceiving = false;
                QueueEvent(new SocketReceiveStartEvent());
            }
        }

        /// <summary>
        /// Datagrams arriving after close are dropped. Otherwise the datagram is buffered and
        /// matched, and another receive is requested.
        /// </summary>
        void ProcessSocketReceiveComplete(SocketReceiveCompleteEvent e)
        {
            if (!_wasclosed)
            {
                _receivedqueue.Enqueue(e);
                SatisfyReceivers();

                QueueEvent(new SocketReceiveStartEvent());
            }
        }

        void ProcessSocketSendComplete(SocketSendCompleteEvent e)
        {
            Exception error = null;
            // A completion whose result is not the current _socketsendar, for example one that
            // arrives after close cleared it, completes no sender.
            if (e.AR == _socketsendar)
            {
                _socketsendar = null;
                try
                {
                    // If EndSendTo throws, the sender completes with that exception and a
                    // SocketErrorEvent is queued, which closes the client.
                    e.Previous.Length = _socket.EndSendTo(e.AR);
                }
                catch (Exception x)
                {
                    error = x;
                    QueueEvent(new SocketErrorEvent(x));
                }
                e.Previous.Complete(error);
            }

            // Runs after every send completion, so the next queued send starts as soon as the
            // socket is free.
            SatisfySenders();
        }

        void ProcessReceive(ReceiveEvent e)
        {
            _pendingreceivers.Enqueue(e);

            QueueEvent(new SocketReceiveStartEvent());
            SatisfyReceivers();
        }

        void ProcessSend(SendEvent e)
        {
            _pendingsenders.Enqueue(e);

            SatisfySenders();
        }

        /// <summary>
        /// The socket, the receive args and the machine are released only on the first close, while
        /// waiters are failed on every close event.
        /// </summary>
        void ProcessClose(CloseEvent e)
        {
            if (!_wasclosed)
            {
                _sargs.Dispose();
                _socket.Close();
                _machine.Dispose();

                _wasclosed = true;
            }

            // Every receiver still waiting when the client closes completes with
            // UdpConnectionClosedException instead of waiting forever. Pending and in-flight
            // senders complete the same way.
            _pendingreceivers.Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + ToString() + "] closed."), null);
            if (_socketsendar != null)
            {
                ((SendEvent)_socketsendar.AsyncState).Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + ToString() + "] closed."));
                _socketsendar = null;
            }
            while (0 < _pendingsenders.Count)
            {
                _pendingsenders.Dequeue().Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + ToString() + "] closed."));
            }
        }

        /// <summary>
        /// The first error is logged when ShowWarnings is true, kept in Error and turned into a
        /// close; errors after close are ignored.
        /// </summary>
        void ProcessSocketError(SocketErrorEvent e)
        {
            if (!_wasclosed)
            {
                if (ShowWarnings)
                {
                    Log.CreateWarning()
                        .WithHeader("W3225-13: UDP socket [" + ToString() + "] error [" + e.Error?.GetType().Name + "]" + (e.Error as SocketException is SocketException s ? " reason [" + s.SocketErrorCode + "]" : null) + ":")
                        .WithExceptionData(e.Error)
                        .Submit();
                }

                _error = e.Error;

                QueueEvent(new CloseEvent());
            }
        }

        /// <summary>
        /// Pairs in arrival order until one queue is empty. With two waiting receivers and one
        /// datagram, the first receiver completes and the second keeps waiting.
        /// </summary>
        void SatisfyReceivers()
        {
            while (0 < _pendingreceivers.Count && 0 < _receivedqueue.Count)
            {
                ReceiveEvent receiver = _pendingreceivers.Dequeue();
                SocketReceiveCompleteEvent data = _receivedqueue.Dequeue();
                receiver.Data = data.Data;
                receiver.Remote = data.Remote as IPEndPoint;
                receiver.Complete(null);
            }
        }

        /// <summary>
        /// Starts at most one send per call; the callback queues a SocketSendCompleteEvent, whose
        /// handler calls back here for the next.
        /// </summary>
        void SatisfySenders()
        {
            if (_socketsendar == null && 0 < _pendingsenders.Count)
            {
                SendEvent sender = _pendingsenders.Dequeue();
                try
                {
                    if (ShowIO)
                        Log.Network("[{0,-30}] UDP <==== {1} {2,5} bytes", Owner, DigestFormatter.To7String(sender.Data.ToSHA256()), sender.Data.Length);

                    Thread.Sleep(0);
                    _socketsendar = _socket.BeginSendTo(sender.Data, 0, sender.Data.Length, SocketFlags.None, sender.Remote, ar => QueueEvent(new SocketSendCompleteEvent(ar)), sender);
                }
                catch (Exception x)
                {
                    QueueEvent(new SocketErrorEvent(x));
                    sender.Complete(x);
                }
            }
        }

        /// <summary>
        /// Only queues a close, so the socket is closed when the machine processes the CloseEvent.
        /// </summary>
        public void Dispose()
        {
            QueueEvent(new CloseEvent());
        }

        /// <summary>
        /// Calls the socket directly, not through the machine; it also sets the RemoteEndPoint that
        /// the BeginSend overload without a remote uses.
        /// </summary>
        public void Connect(IPEndPoint endpoint)
        {
            if (ShowIO)
                Log.Network("[{0,-30}] UDP connect {1} ...", this, endpoint);

            _socket.Connect(endpoint);
        }

        /// <summary>
        /// Sets 131072-byte socket send and receive buffers, then binds.
        /// </summary>
        public void Bind(IPEndPoint endpoint)
        {
            _socket.ReceiveBufferSize = 131072;
            _socket.SendBufferSize = 131072;
            _socket.Bind(endpoint);

            if (ShowIO)
                Log.Network("[{0,-30}] UDP bind {1}", this, endpoint);
        }

        /// <summary>
        /// CheckState throws only once a close has been processed; a close that is still queued
        /// does not stop this call. The completion receives the same ReceiveEvent that is returned.
        /// </summary>
        public IAsyncResult BeginReceive(Action<IAsyncResult> completion, object state)
        {
            CheckState();
            ReceiveEvent e = new ReceiveEvent(state);
            e.OnComplete += (sender, args) => completion(e);
            QueueEvent(e);
            return e;
        }

        /// <summary>
        /// Does not wait: an unfinished request throws InvalidOperationException, a failed one
        /// rethrows its error, and remote is set only on success.
        /// </summary>
        public byte[] EndReceive(IAsyncResult ar, ref IPEndPoint remote)
        {
            if (ar is ReceiveEvent e)
            {
                if (e.IsCompleted)
                {
                    if (e.Error == null)
                    {
                        remote = e.Remote;
                        return e.Data;
                    }
                    throw e.Error;
                }
                throw new InvalidOperationException("E2335-12: UDP client [EndReceive] request was not complete.");
            }
            throw new ArgumentException("E2335-11: UDP client [EndReceive] argument was not accepted.");
        }

        public IAsyncResult BeginSend(byte[] data, int length, Action<IAsyncResult> completion, object state)
        {
            return BeginSend(data, length, _socket.RemoteEndPoint, completion, state);
        }

        /// <summary>
        /// Only the first length bytes of data are queued; the completion receives the returned
        /// SendEvent.
        /// </summary>
        public IAsyncResult BeginSend(byte[] data, int length, EndPoint remote, Action<IAsyncResult> completion, object state)
        {
            CheckState();
            SendEvent e = new SendEvent(data.Extract(0, length), remote, state);
            e.OnComplete += (sender, args) => completion(e);
            QueueEvent(e);
            return e;
        }

        /// <summary>
        /// Returns the byte count reported by EndSendTo, or throws like EndReceive when unfinished
        /// or failed.
        /// </summary>
        public int EndSend(IAsyncResult ar)
        {
            if (ar is SendEvent e)
            {
                if (e.IsCompleted)
                {
                    if (e.Error == null)
                    {
                        return e.Length;
                    }
                    throw e.Error;
                }
                throw new InvalidOperationException("E2335-12: UDP client [EndSend] request was not complete.");
            }
            throw new ArgumentException("E2335-11: UDP client [EndSend] argument was not accepted.");
        }

        public void Close()
        {
            QueueEvent(new CloseEvent());
        }

        /// <summary>
        /// Turns calls made after a processed close into ObjectDisposedException.
        /// </summary>
        void CheckState()
        {
            if (_wasclosed) throw new ObjectDisposedException("E3225-15: UDP socket client was disposed.");
        }
        #endregion API
    }
}
