/*
 * Runs one binary WebSocket connection as a state machine whose handlers are reached only through
 * QueueEvent. Each received frame is deserialized into a request, queued, and dispatched on the
 * thread pool one at a time, and the result returns as a ResponseEvent. Responses and forwarded
 * notification indications share a response queue and are sent singly, and the next read starts
 * once that queue is drained. A close, stop or error moves the object to Final, which invokes
 * Closed subscribers, closes any notification receiver and disposes the protocol.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Schema;
using Communication.Server.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.WebSockets;
using Common;
using Common.Stateful;
using Common.Xml;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Serialization.OBTANOR;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Serialization;

namespace DRATAVEL.Network.WS
{
    /// <summary>
    /// A CUBE 4265 WebSocket service agent.
    /// </summary>
    /// <status>Draft</status>
    internal class CUBEWebSocketService : StatefulObject, IRawSocketService, INotificationReceiver
    {
        /// <summary>
        /// Holds requests that arrive while another one is being dispatched; they leave in arrival
        /// order.
        /// </summary>
        private readonly WaitableEventQueue<RequestEvent> _requestqueue;
        /// <summary>
        /// Holds responses and notification indications until the previous send has finished.
        /// </summary>
        private readonly WaitableEventQueue<ResponseEvent> _responsequeue;
        private readonly Lazy<ICUBEBinarySerializer> _serializer;
        private EventHandler _closetrigger;
        /// <summary>
        /// True while a frame wait is pending, so repeated ReceiveBeginEvents start only one read.
        /// </summary>
        private bool _isreceiving;
        /// <summary>
        /// Set by the last NotificationControl request; OnEnterFinal closes the notification
        /// receiver only when it is non-null.
        /// </summary>
        private string _instance;
        /// <summary>
        /// True from handing a request to the thread pool until a non-notification response
        /// returns, which limits dispatch to one request at a time.
        /// </summary>
        private bool _isworking;
        /// <summary>
        /// True while a serialized response is being copied to the socket; cleared in the copy
        /// continuation.
        /// </summary>
        private bool _issending;

        /// <summary>
        /// Gets the DRATAVEL function call context service.
        /// </summary>
        /// <value>
        /// An <see cref="IFunctionCallContext"/> instance that represents the
        /// DRATAVEL service function call context.
        /// </value>
        protected IFunctionCallContext FCC { get; }

        /// <summary>
        /// Gets or sets the web socket protocol service handler.
        /// </summary>
        /// <value>
        /// A <see cref="WebSocketProtocol"/> instance that represents the
        /// web socket protocol service handler.
        /// </value>
        private WebSocketProtocol Protocol { get; set; }

        /// <summary>
        /// Gets the CUBE serializer instance.
        /// </summary>
        /// <value>
        /// A <see cref="ICUBEBinarySerializer"/> that serializes CUBE service
        /// messages.
        /// </value>
        private ICUBEBinarySerializer Serializer => _serializer.Value;

        /// <summary>
        /// Stored in a private delegate so OnEnterFinal can invoke all subscribers when the
        /// connection ends.
        /// </summary>
        event EventHandler IRawSocketService.Closed
        {
            add => _closetrigger += value;
            remove => _closetrigger -= value;
        }

        /// <summary>
        /// Constructs an instance for the specified function call context.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> instance that represents the
        /// DRATAVEL function call context.
        /// </param>
        public CUBEWebSocketService(IFunctionCallContext fcc)
        {
            // Rejected when null because dispatch and notification handling all read from this
            // context.
            FCC = fcc ?? throw new ArgumentNullException("fcc");
            _requestqueue = new WaitableEventQueue<RequestEvent>();
            _responsequeue = new WaitableEventQueue<ResponseEvent>();
            _serializer
                = new Lazy<ICUBEBinarySerializer>(() => DRATAVELFactory.GetSerializer());

            // The handlers, not the senders of the events, check the current state before acting.
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<ReceiveBeginEvent>(ProcessReceiveBegin);
            AddHandler<ReceiveCompleteEvent>(ProcessReceiveComplete);
            AddHandler<RequestEvent>(ProcessRequest);
            AddHandler<ResponseEvent>(ProcessResponse);
            AddHandler<FlushEvent>(ProcessSendFlush);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<StopEvent>(ProcessStop);
            return;
        }

        public override string ToString()
        {
            string result;
            result = GetType().Name + "(" + Protocol?.ID + ")";
            return result;
        }

        protected override bool ShowEvents
            => ClassTrace.IsTraceEnabled(typeof(DRATAVELWebSocketEventsTraceFlag));
        protected bool ShowIO
            => ClassTrace.IsTraceEnabled(typeof(DRATAVELWebSocketIOTraceFlag));
        protected bool ShowWarnings
            => ClassTrace.IsTraceEnabled(typeof(DRATAVELWebSocketWarningsTraceFlag));

        /// <summary>
        /// Start and Stop only queue an event, so the caller returns before the state changes.
        /// </summary>
        void IRawSocketService.Start(IRawSocketContext context, object rsparam)
        {
            QueueEvent(new StartEvent(context));
            return;
        }

        void IRawSocketService.Stop(IRawSocketContext context)
        {
            QueueEvent(new StopEvent());
            return;
        }

        string INotificationReceiver.Instance => _instance;

        string INotificationReceiver.UserName => FCC.Ticket?.UserName ?? "anonymous";

        /// <summary>
        /// Notifications go through the same response queue as dispatch results, so one is never
        /// written while another response is being sent.
        /// </summary>
        void INotificationReceiver.ForwardNotification(byte[] anchorkey)
        {
            var result = new NotificationIndication
            {
                AnchorKey = anchorkey
            };
            QueueEvent(new ResponseEvent(result));
            return;
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            // Entering Running starts the first read; entering Final releases the connection.
            if (snew is Running)
            {
                QueueEvent(new ReceiveBeginEvent());
            }
            else if (snew is Final)
            {
                OnEnterFinal();
            }
            return;
        }

        /// <summary>
        /// Reached once: ProcessClose, ProcessError and ProcessStop each check State before moving
        /// to Final.
        /// </summary>
        private void OnEnterFinal()
        {
            _closetrigger?.Invoke(this, null);
            // A receiver that a NotificationControl registered is removed with the connection.
            if (_instance != null)
                FCC.Notifications.CloseReceiver(this);
            Protocol?.Dispose();
            return;
        }

        private void ProcessStart(StartEvent e)
        {
            // A StartEvent in any other state is ignored, so a second Start cannot replace the
            // protocol.
            if (State is Initial)
            {
                Protocol = new WebSocketProtocol(e.Context);
                Protocol.IsBinary = true;
                // A Closed event from the protocol becomes a CloseEvent, which moves the object to
                // Final.
                Protocol.Closed += OnWebSocketClosed;
                SetState(new Running());
            }
            return;
        }

        private void ProcessReceiveBegin(ReceiveBeginEvent e)
        {
            if (!_isreceiving)
            {
                _isreceiving = true;
                var task = Protocol.WaitForFrame();
                // The continuation only reports the outcome: a faulted wait passes its exception,
                // a successful one null, and ProcessReceiveComplete then reads the frame.
                task.ContinueWith(
                    t => QueueEvent(new ReceiveCompleteEvent(t.Exception)));
            }
            return;
        }

        private void ProcessReceiveComplete(ReceiveCompleteEvent e)
        {
            Exception error = null;
            _isreceiving = false;

            try
            {
                var es = e.Error;

                if (es != null)
                {
                    error = es.PruneToSignificant();
                }
                else
                {
                    object result;
                    // The protocol itself is the input stream; any object type is accepted here
                    // and sorted out in WorkDispatch.
                    result = Serializer.DeserializeFromStream<object>(Protocol);
                    Trace(ShowIO, "M4551-11: ----> [" + result + "] ...",
                        ObjectDebugFormatter.ToDebugString(result));
                    // No read is started here; the next ReceiveBeginEvent comes from
                    // FlushResponseQueue once the response queue is empty.
                    QueueEvent(new RequestEvent(result));
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }

            if (error != null)
            {
                Warning(ShowWarnings, "W4551-06: CUBE web socket service receive " +
                    "failed:", error);
                // Both a faulted wait and a deserialization failure end here; the ErrorEvent then
                // closes the connection.
                QueueEvent(new ErrorEvent(error));
            }
            return;
        }

        private void ProcessRequest(RequestEvent e)
        {
            // Queued before flushing so arrival order is kept while a dispatch is already running.
            _requestqueue.Enqueue(e);
            FlushRequestQueue();
            return;
        }

        private void ProcessResponse(ResponseEvent e)
        {
            try
            {
                // The response marks the end of the request in dispatch. Notification indications
                // leave the flag as it is.
                if (!(e.Response is NotificationIndication))
                    _isworking = false;
                // After queuing, responses are flushed first; requests are flushed next because
                // the cleared flag may let the next dispatch start.
                _responsequeue.Enqueue(e);
                FlushResponseQueue();
                FlushRequestQueue();
            }
            catch (Exception exception)
            {
                // Failures while starting a send or a dispatch end the connection through an
                // ErrorEvent.
                QueueEvent(new ErrorEvent(exception));
            }
            return;
        }

        private void ProcessSendFlush(FlushEvent e)
        {
            FlushResponseQueue();
            return;
        }

        private void ProcessClose(CloseEvent e)
        {
            if (!(State is Final))
            {
                SetState(new Final());
            }
            return;
        }

        private void ProcessError(ErrorEvent e)
        {
            Warning(ShowWarnings, "W4551-16: CUBE web-socket [" + State + "] " +
                "error: " + e.Error.Message, e.Error);

            // In Final nothing more is done; in Running the peer gets close code 1002, the
            // WebSocket protocol-error code, before the state changes; in Initial there is no
            // protocol to close.
            if (State is Final)
            {
            }
            else if (State is Running)
            {
                Protocol.Close(1002, e.Error.Message);
                SetState(new Final());
            }
            else
            {
                SetState(new Final());
            }
            return;
        }

        private void ProcessStop(StopEvent e)
        {
            if (State is Initial || State is Running)
            {
                SetState(new Final());
            }
            return;
        }

        /// <summary>
        /// Runs on the thread pool and reports only by queuing a ResponseEvent; a failing dispatch
        /// becomes an ErrorIndication, so the client gets an answer and the connection stays open.
        /// </summary>
        private void WorkDispatch(object request)
        {
            object result;

            try
            {
                switch (request)
                {
                // NotificationControl is handled here because it registers this object as a
                // receiver; every other request goes to CUBERequestDispatcher.
                case NotificationControl nc:
                    result = WorkNotificationControl(nc);
                    break;
                default:
                    result = CUBERequestDispatcher.Dispatch(FCC, request);
                    break;
                };
            }
            catch (Exception exception)
            {
                Warning(ShowWarnings, "W5143-06: CUBE web-socket dispatch [" +
                    request + "] error:", exception);
                result = new ErrorIndication
                {
                    ErrorMessage = exception.ToSummaryString()
                };
            }

            QueueEvent(new ResponseEvent(result));
            return;
        }

        private NotificationControl WorkNotificationControl(NotificationControl request)
        {
            // Storing the instance is what lets OnEnterFinal close the receiver later.
            _instance = request.Instance;
            var result = new NotificationControl();
            result.Instance = _instance;
            // A false Enable only updates the instance; the receiver is not unregistered here but
            // when the connection closes.
            if (request.Enable)
                FCC.Notifications.RegisterReceiver(this);
            return result;
        }

        private void FlushRequestQueue()
        {
            // Example: with two requests queued and the flag clear, the first starts and sets the
            // flag; the second waits until ProcessResponse clears it and calls here again.
            if (!_isworking && 0 < _requestqueue.Count)
            {
                _isworking = true;
                var request = _requestqueue.Dequeue().Request;
                // This handler returns at once, so other events keep being processed while the
                // request runs.
                Task.Factory.StartNew(() => WorkDispatch(request));
            }
            return;
        }

        private void FlushResponseQueue()
        {
            if (!_issending && 0 < _responsequeue.Count)
            {
                // Start serializing a response.

                _issending = true;
                var result = _responsequeue.Dequeue().Response;
                Trace(ShowIO, "M4551-11: <---- [" + result + "] ...",
                    ObjectDebugFormatter.ToDebugString(result));
                // Serializing fully into memory first means a serialization error throws here,
                // before any byte reaches the socket.
                var buffer = new MemoryStream();
                Serializer.SerializeToStream(buffer, result);
                buffer.Position = 0;

                // Pipe the response to the client in the thread pool.

                buffer.CopyToAsync(Protocol).ContinueWith(t =>
                {
                    // Runs whether the copy succeeded or failed; the flag is cleared before the
                    // next event is queued so the FlushEvent can start another send.
                    Protocol.Flush();
                    buffer.Dispose();
                    _issending = false;

                    // Trigger a follow-on flush or report the error.

                    if (t.Exception != null)
                    {
                        QueueEvent(new ErrorEvent(t.Exception));
                    }
                    else
                    {
                        QueueEvent(new FlushEvent());
                    }
                });
            }

            // Queue a receive once the response queue is empty.

            if (0 == _responsequeue.Count)
            {
                // ProcessReceiveBegin ignores this while a read is already pending, so repeated
                // queuing is harmless.
                QueueEvent(new ReceiveBeginEvent());
            }
            return;
        }

        private void OnWebSocketClosed(object sender, EventArgs e)
        {
            QueueEvent(new CloseEvent());
            return;
        }

        private class Running : StateBase
        {
            public Running()
            {
            }
        }

        private class StartEvent : EventBase
        {
            public IRawSocketContext Context { get; }

            public StartEvent(IRawSocketContext context)
            {
                Context = context;
            }
        }

        private class StopEvent : EventBase
        {
            public StopEvent()
            {
            }
        }

        private class ReceiveBeginEvent : EventBase
        {
            public ReceiveBeginEvent()
            {
            }
        }

        /// <summary>
        /// Null when a frame arrived; otherwise the exception of the faulted wait.
        /// </summary>
        private class ReceiveCompleteEvent : EventBase
        {
            public Exception Error;

            public ReceiveCompleteEvent(Exception exception)
            {
                Error = exception;
                return;
            }
        }

        private class RequestEvent : WaitableEventBase
        {
            public object Request;

            public RequestEvent(object request)
            {
                Request = request;
                return;
            }
        }

        private class ResponseEvent : WaitableEventBase
        {
            public object Response { get; }

            public ResponseEvent(object result)
            {
                Response = result;
            }
        }

        private class FlushEvent : EventBase
        {
            public FlushEvent()
            {
            }
        }

        private class CloseEvent : EventBase
        {
            public CloseEvent()
            {
            }
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                // Pruned here so every ErrorEvent handler sees only the significant exception.
                Error = error.PruneToSignificant();
            }
        }
    }
}
