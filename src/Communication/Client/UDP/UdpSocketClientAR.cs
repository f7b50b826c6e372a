/*
 * Wraps a UDP datagram socket in an asynchronous Begin/End interface that is driven by an event
 * machine. The Begin and Close calls and the socket callbacks don't change the queues themselves.
 * They queue event objects, and the handlers registered in the constructor do the work. Receiving
 * runs as a loop that posts a new receive after each datagram and stores the results in a queue.
 * Those results are paired in arrival order with waiting ReceiveEvents. Sends are queued and
 * issued one at a time, and a socket error is turned into a CloseEvent that closes the socket and
 * fails the waiting receivers and senders.
 */
namespace Communication.Client.UDP
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Collections.Generic;
    using System.Threading;

    using Common;

    public class UdpSocketClientAR : IUdpSocketClient, IDisposable
    {
        public UdpSocketClientAR()
        {
            // The machine must exist before the AddHandler calls below, because AddHandler
            // forwards straight to it.
            _machine = new Machine(this);

            _socket = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp);

            _pendingreceivers = new WaitableEventQueue<ReceiveEvent>();
            _receivedqueue = new Queue<SocketReceiveCompleteEvent>();
            _pendingsenders = new Queue<SendEvent>();

            // 0x4000 is 16384 bytes. Every receive reuses this one buffer, which is why only one
            // receive may be in flight, as tracked by _socketreceivear.
            _receivebuffer = new byte[0x4000];

            // Each event type gets one handler here, and every QueueEvent call in the class
            // reaches these methods through the machine.
            AddHandler<SocketReceiveStartEvent>(ProcessSocketReceiveStart);
            AddHandler<SocketReceiveCompleteEvent>(ProcessSocketReceiveComplete);
            AddHandler<SocketSendCompleteEvent>(ProcessSocketSendComplete);
            AddHandler<SocketErrorEvent>(ProcessSocketError);
            AddHandler<ReceiveEvent>(ProcessReceive);
            AddHandler<SendEvent>(ProcessSend);
            AddHandler<CloseEvent>(ProcessClose);
        }

        public Socket Client
        {
            get { return _socket; }
        }

        public Exception Error
        {
            get { return _error; }
        }

        public IPEndPoint LocalEndPoint
        {
            get { return _socket.LocalEndPoint as IPEndPoint; }
        }

        public object Owner { get; set; }

        public override string ToString() => "UDPC(" + Owner?.ToString() + ")";

        #region Machine Processors
        private void ProcessSocketReceiveStart(SocketReceiveStartEvent e)
        {
            // Already queued datagrams are delivered first. The null check below makes repeated
            // start events harmless while a receive is in flight.
            SatisfyReceivers();

            if (_socketreceivear == null)
            {
                // A wildcard endpoint (any address, port 0) is passed by ref so that the
                // completion can fill in the sender's address.
                _remoteendpoint = new IPEndPoint(IPAddress.Any, 0);

                try
                {
                    // The callback only queues a completion event, so the result is handled in
                    // ProcessSocketReceiveComplete and not inside the callback.
                    _socketreceivear = _socket.BeginReceiveFrom(_receivebuffer, 0, _receivebuffer.Length, SocketFlags.None, ref _remoteendpoint, ar => QueueEvent(new SocketReceiveCompleteEvent(ar)), null);
                }
                catch (Exception se)
                {
                    // A synchronous failure becomes an error event, which leads to a close.
                    QueueEvent(new SocketErrorEvent(se));
                }

            }
        }

        private void ProcessSocketReceiveComplete(SocketReceiveCompleteEvent e)
        {
            // A completion that arrives after close, or one that belongs to a receive that is no
            // longer current, is dropped.
            if (_wasclosed == false && object.ReferenceEquals(e.AR, _socketreceivear)) // at least assume its our async result
            {
                // This is cleared first so that the start event queued below, or a later
                // ProcessReceive, can post the next receive.
                _socketreceivear = null;

                try
                {
                    int length = _socket.EndReceiveFrom(e.AR, ref _remoteendpoint);

                    e.Length = length;
                    // The data is taken out of the shared buffer here, before the next receive is
                    // posted and overwrites it.
                    e.Data = _receivebuffer.Extract(0, length);
                    e.Remote = _remoteendpoint;

                    _receivedqueue.Enqueue(e);

                    // The loop posts again whether or not any receiver is waiting, so datagrams
                    // collect in _receivedqueue until ReceiveEvents claim them.
                    QueueEvent(new SocketReceiveStartEvent());
                }
                 catch (SocketException se)
                {
                    // After Bind, a ConnectionReset only restarts the receive loop. Any other
                    // error, and any error in a client that was never bound, closes the client
                    // through SocketErrorEvent.
                    if (_isserver)
                    {
                        switch (se.SocketErrorCode)
                        {
                            case SocketError.ConnectionReset:
                                QueueEvent(new SocketReceiveStartEvent());
                                break;

                            default:
                                QueueEvent(new SocketErrorEvent(se));
                                break;
                        }
                    }
                    else
                    {
                        QueueEvent(new SocketErrorEvent(se));
                    }
                }
                catch (Exception exception)
                {
                    QueueEvent(new SocketErrorEvent(exception));
                }
            }
        }

        private void ProcessSocketSendComplete(SocketSendCompleteEvent e)
        {
            Exception error = null;

            // Only the current send's completion is processed. After a close, _socketsendar is
            // null, so a late completion goes straight to SatisfySenders.
            if (object.ReferenceEquals(e.AR, _socketsendar)) // at least assume its our send.
            {
                _socketsendar = null;

                try
                {
                    int length = _socket.EndSendTo(e.AR);
                    // This byte count becomes the value that EndSend returns.
                    e.Previous.Length = length;
                }
                catch (Exception exception)
                {
                    error = exception;

                    QueueEvent(new SocketErrorEvent(exception));
                }

                // The sender completes whether the send failed or not, with the exception or null.
                e.Previous.Complete(error);
            }

            // The send slot is free now, so the next queued send can start.
            SatisfySenders();
        }

        private void ProcessReceive(ReceiveEvent e)
        {
            // The first receive request starts the receive loop, and later requests find it
            // already running.
            if (_socketreceivear == null)
            {
                QueueEvent(new SocketReceiveStartEvent());
            }

            _pendingreceivers.Enqueue(e);

            // With two ReceiveEvents pending and one datagram queued, the first receiver gets that
            // datagram and the second waits for the next completion.
            SatisfyReceivers();
        }

        private void ProcessSend(SendEvent e)
        {
            _pendingsenders.Enqueue(e);

            SatisfySenders();
        }

        private void ProcessClose(CloseEvent e)
        {
            // The guard keeps the socket from being closed twice. Once _wasclosed is set,
            // CheckState rejects new Begin calls and receive completions are ignored.
            if (_wasclosed == false)
            {
                _socket.Close();

                _wasclosed = true;
            }

            // Every waiting receiver is failed with the close exception, including on repeated
            // closes. Pending and in-flight senders complete the same way.
            _pendingreceivers.Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + this + "] closed."), null);
            // The in-flight sender is recovered from AsyncState, where SatisfySenders stored it.
            if (_socketsendar != null)
            {
                ((SendEvent)_socketsendar.AsyncState).Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + this + "] closed."));
                _socketsendar = null;
            }
            while (0 < _pendingsenders.Count)
            {
                _pendingsenders.Dequeue().Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + this + "] closed."));
            }
        }

        private void ProcessSocketError(SocketErrorEvent e)
        {
            // Only errors that arrive before the close set Error and queue a CloseEvent. If
            // several errors arrive first, ProcessClose handles the repeated closes.
            if (_wasclosed == false)
            {
                if (ShowWarnings == true)
                {
                    Log.CreateWarning()
                        .WithHeader("W3225-13: UDP socket [" + this + "] error [" + e.Error?.GetType().Name + "]" + (e.Error as SocketException is SocketException se ? " reason [" + se.SocketErrorCode.ToString() + "]" : null) + ":")
                        .WithExceptionData(e.Error)
                        .Submit();
                }

                // This exception is what the Error property exposes.
                _error = e.Error;

                QueueEvent(new CloseEvent());
            }
        }
        #endregion

        #region Socket Completion
        private void SatisfyReceivers()
        {
            // Receivers and datagrams are paired in FIFO order, one datagram per receiver, until
            // either queue is empty.
            while ((0 < _pendingreceivers.Count) && (0 < _receivedqueue.Count))
            {
                ReceiveEvent receiver = _pendingreceivers.Dequeue();
                SocketReceiveCompleteEvent socket = _receivedqueue.Dequeue();

                receiver.Data = socket.Data;
                // The cast is needed because the completion stores Remote as an EndPoint.
                receiver.Remote = socket.Remote as IPEndPoint;

                receiver.Complete(null);
            }
        }

        private void SatisfySenders()
        {
            // _socketsendar is the gate that allows at most one BeginSendTo to be outstanding.
            if ((_socketsendar == null) && (0 < _pendingsenders.Count))
            {
                SendEvent e = _pendingsenders.Dequeue();

                try
                {
                   // The SendEvent is passed as the state so that the completion and ProcessClose
                   // can find it through AsyncState.
                   _socketsendar = _socket.BeginSendTo(e.Data, 0, e.Data.Length, SocketFlags.None, e.Remote, ar => QueueEvent(new SocketSendCompleteEvent(ar)), e);
                }
                catch (Exception exception)
                {
                    QueueEvent(new SocketErrorEvent(exception));

                    // On a synchronous failure _socketsendar stays null. This sender fails with
                    // the exception, and the queued error event leads to a close that fails the
                    // remaining senders.
                    e.Complete(exception);
                }
            }
        }
        #endregion

        #region UdpSocketClient Members

        public void Dispose()
        {
        }
        #endregion

        #region IUdpSocketImplementation Members
        public void Connect(IPEndPoint endpoint)
        {
            // Connecting sets the socket's RemoteEndPoint, which the BeginSend overload without an
            // endpoint reads.
            _socket.Connect(endpoint);
        }

        public void Bind(IPEndPoint endpoint)
        {
            // Both buffers are set to 0x20000 bytes (131072) before binding.
            _socket.ReceiveBufferSize = 0x20000;
            _socket.SendBufferSize = 0x20000;

            _socket.Bind(endpoint);

            // This marks server mode, which makes ProcessSocketReceiveComplete treat
            // ConnectionReset as recoverable.
            _isserver = true;
        }

        public IAsyncResult BeginReceive(Action<IAsyncResult> completion, object state)
        {
            // The check throws only after ProcessClose has run, because Close itself only queues
            // the event.
            CheckState();
                
            ReceiveEvent e = new ReceiveEvent(state);

            // The completion callback receives the ReceiveEvent, which is also the returned
            // IAsyncResult, so EndReceive can be called from inside the callback.
            e.OnComplete += delegate
            {
                completion(e);
            };

            QueueEvent(e);

            return e;
        }

        public byte[] EndReceive(IAsyncResult ar, ref IPEndPoint remote)
        {
            // Only ReceiveEvents created by this class are accepted, and they must be completed. A
            // stored error is rethrown instead of returning data.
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
            // This overload sends to the endpoint set by Connect.
            return BeginSend(data, length, _socket.RemoteEndPoint, completion, state);
        }

        public IAsyncResult BeginSend(byte[] data, int length, EndPoint remote, Action<IAsyncResult> completion, object state)
        {
            CheckState();
                
            // The length given here fixes the datagram size, because SatisfySenders sends e.Data
            // in full.
            SendEvent e = new SendEvent(data.Extract(0, length), remote, state);

            e.OnComplete += delegate
            {
                completion(e);
            };

            QueueEvent(e);

            return e;
        }

        public int EndSend(IAsyncResult ar)
        {
            if (ar is SendEvent e)
            {
                if (e.IsCompleted)
                {
                    if (e.Error == null)
                    {
                        // Length was set from EndSendTo in ProcessSocketSendComplete.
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
            // Closing is asynchronous: the socket is closed only when the machine processes this
            // event.
            QueueEvent(new CloseEvent());
        }
        #endregion

        #region Helpers
        private void CheckState()
        {
            if (_wasclosed == true)
            {
                throw new ObjectDisposedException("E3225-15: UDP socket client was disposed.");
            }
        }

        /// <summary>
        /// The event is returned so that callers can keep a reference to it.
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

        protected bool ShowEvents
        {
            get { return false; }
        }

        protected bool ShowWarnings
        {
            get { return false; }
        }
        #endregion

        #region Helper Classes
        private abstract class UdpSocketClientEvent
        {
            public override string ToString() => GetType().Name;
        }

        private abstract class UdpSocketClientWaitableEvent : WaitableEvent
        {
            public override string ToString() => GetType().Name;
        }

        #region Specific Events

        private class SocketReceiveStartEvent : UdpSocketClientEvent
        {
        }

        /// <summary>
        /// This event carries a receive result from the completion handler into _receivedqueue and
        /// then to SatisfyReceivers.
        /// </summary>
        private class SocketReceiveCompleteEvent : UdpSocketClientEvent
        {
            public readonly IAsyncResult AR;
            public int Length;
            public byte[] Data;
            public EndPoint Remote;

            public SocketReceiveCompleteEvent(IAsyncResult ar)
            {
                AR = ar;
            }
        }

        private class SocketSendCompleteEvent : UdpSocketClientEvent
        {
            public readonly IAsyncResult AR;

            /// <summary>
            /// The SendEvent is recovered from the state that SatisfySenders passed to BeginSendTo.
            /// </summary>
            public SendEvent Previous => (SendEvent)AR.AsyncState;            

            public SocketSendCompleteEvent(IAsyncResult ar)
            {
                AR = ar;
            }
        }

        private class SocketErrorEvent : UdpSocketClientEvent
        {
            public readonly Exception Error;

            public SocketErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// The ReceiveEvent serves as both the queued request and the IAsyncResult handed to
        /// callers. AsyncWaitHandle is null, so callers learn of completion through the callback
        /// given to BeginReceive.
        /// </summary>
        private class ReceiveEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            #region IAsyncResult Members

            public object AsyncState { get; }

            public WaitHandle AsyncWaitHandle
            {
                get { return null; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            #endregion
            public byte[] Data;
            public IPEndPoint Remote;

            public ReceiveEvent(object state)
            {
                AsyncState = state;
            }
        }

        private class SendEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            #region IAsyncResult Members

            public object AsyncState { get; }

            public WaitHandle AsyncWaitHandle
            {
                get { return null; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            #endregion
            public byte[] Data;
            public EndPoint Remote;
            public int Length;

            public SendEvent(byte[] data, EndPoint remote, object state)
            {
                Data = data;
                Remote = remote;
                AsyncState = state;
            }
        }

        private class CloseEvent : UdpSocketClientEvent
        {
        }

        private abstract class AsyncResult : IAsyncResult
        {
            #region IAsyncResult Members

            public bool IsCompleted { get; set; }

            public WaitHandle AsyncWaitHandle { get; }

            public object AsyncState { get; }

            public bool CompletedSynchronously { get; set; }

            #endregion
        }

        private class ReceiveAsyncResult : AsyncResult
        {
        }

        private class SendAsyncResult : AsyncResult
        {
        }
        #endregion

        /// <summary>
        /// The machine logs each processed event when ShowEvents is true.
        /// </summary>
        private class Machine : EventStateMachine<object, object>
        {
            private UdpSocketClientAR Parent { get; }
            public Machine(UdpSocketClientAR parent)
                : base(null)
            {
                Parent = parent;
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (Parent.ShowEvents == true)
                {
                    Log.Debug("[{0,-40}] ----- [{1}]", Parent, e);
                }
            }
        }
        #endregion

        #region Fields
        private Socket _socket;
        private readonly Machine _machine;

        /// <summary>
        /// These are non-null while a receive or send is outstanding, and the completion handlers
        /// compare against them by reference.
        /// </summary>
        private IAsyncResult _socketreceivear;
        private IAsyncResult _socketsendar;

        private readonly byte[] _receivebuffer;
        private EndPoint _remoteendpoint;

        /// <summary>
        /// These hold receive requests that wait for data and datagrams that wait for a receiver,
        /// and SatisfyReceivers drains them in pairs.
        /// </summary>
        private readonly WaitableEventQueue<ReceiveEvent> _pendingreceivers;
        private readonly Queue<SocketReceiveCompleteEvent> _receivedqueue;

        private readonly Queue<SendEvent> _pendingsenders;

        private Exception _error;

        /// <summary>
        /// This is set only in ProcessClose and is read by CheckState and by the receive completion
        /// and error handlers.
        /// </summary>
        private bool _wasclosed;
        private bool _isserver;
        #endregion
    }
}
