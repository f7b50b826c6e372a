/*
 * Serves one raw socket connection as a WebSocket notification channel, run as an event-driven
 * state machine that moves from Initial through Running to Final. Socket completions, workspace
 * changes, dispatcher notifications and errors are all turned into queued events and handled by
 * the matching Process method. Reads and sends alternate: a frame read starts only when no send is
 * in flight, and after each incoming message is handled or each reply is sent, ProcessSendComplete
 * restarts reading once the send queue is empty. Workspace changes are batched in the accumulator
 * and forwarded after a short delay, while client log and status messages are handled locally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    using DORLERIA;
    using DORLERIA.Changes;
    using DORLERIA.Collections;
    using DORLERIA.Collections.Abstract;
    using DORLERIA.Extensions;
    using DORLERIA.Namespaces;
    using DORLERIA.Notifications;

    using Applications.Chat.Data;
    using Applications.Chat.Diagnostics;
    using Applications.Chat.Serialization;

    using Common;
    using Common.Stateful;

    using Communication.Client.WebSocket;
    using Communication.Server.HTTP.Abstract;
    using Communication.Server.HTTP.WebSockets;

    internal class ChatNotifyService : StatefulObject, IRawSocketService
    {
        public ChatNotifyService(ICollectionManager manager)
        {
            Manager = manager ?? throw new ArgumentNullException("manager");
            // The id comes from a shared static counter, so the first instance gets 1 and ToString
            // yields "ChatNotifyService(1)".
            _id = Interlocked.Increment(ref _seed);
            _sendqueue = new Queue<SendEvent>();
            // Lazy built this way caches an exception thrown by ValidateProtocol, so Protocol must
            // not be read before Running is entered; ProcessStart sets Context before switching to
            // Running, which ValidateProtocol relies on.
            _protocol = new Lazy<WebSocketProtocol>(ValidateProtocol);
            Accumulator = new ChangeNotificationAccumulator();
            Scheduler = new TimerScheduler();

            AddHandler<StartEvent>(ProcessStart);
            AddHandler<ReceiveStartEvent>(ProcessReceiveStart);
            AddHandler<ReceiveEvent>(ProcessReceive);
            AddHandler<SendEvent>(ProcessSend);
            AddHandler<SendCompleteEvent>(ProcessSendComplete);
            AddHandler<ChangeNotifyEvent>(ProcessChangeNotify);
            AddHandler<RawNotifyEvent>(ProcessRawNotify);
            AddHandler<AppNotifyEvent>(ProcessAppNotify);
            AddHandler<UIStatusEvent>(ProcessUIStatus);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<StopEvent>(ProcessStop);
            
            // Counts live instances; Dispose decrements it.
            Interlocked.Increment(ref _instancecount);
        }

        public DORLERIA.ICollectionManager Manager { get; }
        protected ChangeNotificationAccumulator Accumulator { get; }

        protected IRawSocketContext Context { get; private set; }
        protected WebSocketProtocol Protocol { get => _protocol.Value; }
        /// <summary>
        /// A new serializer is created on each access, so no serializer state carries over between
        /// messages.
        /// </summary>
        protected ChatApiSerializer Serializer { get => new ChatApiSerializer(); }
        protected TimerScheduler Scheduler { get; }
        public event EventHandler Closed;


        protected override bool ShowEvents { get => ClassTrace.IsTraceEnabled(typeof(ChatNotifyEventsTraceFlag)); }
        protected override bool ShowState { get => ClassTrace.IsTraceEnabled(typeof(ChatNotifyStateTraceFlag)); }
        protected bool Verbose { get => ClassTrace.IsTraceEnabled(typeof(ChatNotifyVerboseTraceFlag)); }
        protected bool ShowRawIO { get => ClassTrace.IsTraceEnabled(typeof(ChatNotifyRawIOTraceFlag)); }
        protected bool ShowIO { get => ClassTrace.IsTraceEnabled(typeof(ChatNotifyIOTraceFlag)); }
        protected bool ShowUILogs { get => ClassTrace.IsTraceEnabled(typeof(ChatShowUITraceFlag)); }


        public override string ToString() => GetType().Name + "(" + _id.ToString() + ")";

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from builds
        /// without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        void TraceLowIO(string message, params object[] data)
        {
            Trace(ShowRawIO, message, data);
        }


        #region Implementation
        private WebSocketProtocol ValidateProtocol()
        {
            Running running = State as Running;
            if (running != null)
            {
                return new WebSocketProtocol(Context);
            }
            else
            {
                throw new InvalidOperationException("E4488-23: missing context.");
            }
        }


        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            // Entering Running queues the first read, and dispatcher events are subscribed only
            // from this point on.
            if (snew is Running)
            {
                QueueEvent(new ReceiveStartEvent());

                NotificationDispatcher.RawEvent += OnRawEvent;
                NotificationDispatcher.AppEvent += OnAppEvent;
            }
            else
            if (snew is Final final)
            {
                // Final clears Context, drops the workspace subscription added in Start and raises
                // Closed with null event args.
                Context = null;

                Manager.CollectionChanged -= OnWorkspaceChanged;
                Closed?.Invoke(this, null);
            }
        }

        private void OnAppEvent(object sender, INotificationInfo info)
        {
            QueueEvent(new AppNotifyEvent(info));
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            // Dispatcher subscriptions live only while Running, so after leaving it no raw or app
            // events are queued.
            if (sold is Running)
            {
                NotificationDispatcher.RawEvent -= OnRawEvent;
                NotificationDispatcher.AppEvent -= OnAppEvent;
            }
        }

        private void ProcessStart(StartEvent e)
        {
            // A second StartEvent, or one that arrives after Final, is reported as unhandled and
            // does not replace Context.
            if (State is Initial)
            {
                Context = e.Context;
                SetState(new Running());
            }
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessReceiveStart(ReceiveStartEvent e)
        {
            try
            {
                // Three conditions keep at most one read outstanding and keep reads from
                // overlapping a send: the state must be Running, no send may be in flight, and no
                // read may be pending. A skipped start is retried by ProcessSendComplete once the
                // queue drains.
                if (State is Running && _sending == null && !_reading)
                {
                    _reading = true;
                    // The continuation reports back only by queueing events, so state changes
                    // still go through the handlers.
                    Protocol.WaitForFrame().
                        ContinueWith(ReadFrameReceived);
                }
            }
            catch (Exception ex)
            {
                // A failure while starting the read becomes an ErrorEvent, which stops the
                // service.
                QueueEvent(new ErrorEvent(ex));
            }
        }

        private void ProcessReceive(ReceiveEvent e)
        {
            // Cleared before parsing so that the next ReceiveStartEvent, queued here on error or
            // through Dispatch, can start a new read.
            _reading = false;
            using (var data = e.Content)
            {
                try
                {
                    // CopyToAsync left the position at the end of the buffer, so it must be
                    // rewound before deserializing.
                    data.Position = 0;
                    var o = Serializer.Deserialize(data);

                    Trace(ShowIO, "M4488-24: CHAT ==N=> [" + o + "]:", ObjectDebugFormatter.ToDebugString(o));
                    Dispatch(o);
                }

                catch (Exception ex)
                {
                    // A malformed message is logged with a hex dump and skipped; reading restarts
                    // here because Dispatch, which would otherwise trigger it, is not reached.
                    Warning(true, "W4490-07: CHAT notify parsing error, ignored:", HexDump.Convert(data.ToArray(), 16), ex);
                    QueueEvent(new ReceiveStartEvent());
                }
            }
        }
        private async Task SendWork(SendEvent e)
        {
            // SendResponse rewound Content, so the whole serialized message is copied before the
            // flush.
            await e.Content.CopyToAsync(Protocol);
            await Protocol.FlushAsync();
        }
        private void ProcessSend(SendEvent e)
        {
            if (State is Running)
            {
                // Outside Running the message is dropped; otherwise it waits in the queue and
                // messages are written one at a time.
                _sendqueue.Enqueue(e);
                TryFlushSendQueue();
            }
        }
        private void TryFlushSendQueue()
        {
            if (_sending == null && 0 < _sendqueue.Count)
            {
                _sending = _sendqueue.Dequeue();
                // The completion, together with any exception, comes back as a SendCompleteEvent
                // built with the exception constructor, which sets IsSend so the handler clears
                // _sending.
                SendWork(_sending).ContinueWith((t) => QueueEvent(new SendCompleteEvent(t.Exception)));
            }
        }
        private void ProcessSendComplete(SendCompleteEvent e)
        {
            // Only a completion from a real send clears _sending; the form queued by Dispatch
            // leaves IsSend false and serves only to restart reading.
            if (_sending != null && e.IsSend)
            {
                _sending = null;
            }
            // Reading resumes only after every pending reply is out. Example: with two replies
            // queued, the first completion finds one still queued and starts no read, and the
            // second finds the queue empty and queues ReceiveStartEvent.
            if (_sendqueue.Count == 0 && !_reading)
            {
                QueueEvent(new ReceiveStartEvent());
            }
            if (State is Running)
            {
                TryFlushSendQueue();
            }
        }





        /// <summary>
        /// Carries no data: pending paths are read from the accumulator when it is processed, so
        /// one such event can forward several changes and a later one may find nothing left.
        /// </summary>
        private class ChangeNotifyEvent : EventBase
        {
        }
        private class RawNotifyEvent : EventBase
        {
            public NotificationIndication Indication;
            public RawNotifyEvent(NotificationIndication indication)
            {
                Indication = indication;
            }
        }

        private class AppNotifyEvent : EventBase
        {
            public AppNotifyEvent(INotificationInfo info) => Info = info;
            public INotificationInfo Info { get; }
        }
        private class UIStatusEvent : EventBase
        {
            public UIStatusIndication Indication { get; }
            public UIStatusEvent(UIStatusIndication indication) => Indication = indication;
        }
        private class ErrorEvent : EventBase
        {
            public readonly Exception Error;
            public ErrorEvent(Exception error) => Error = error;
        }
        private class StartEvent : EventBase
        {
            public StartEvent(IRawSocketContext context) => Context = context;
            public IRawSocketContext Context { get; }
        }
        private class StopEvent : EventBase
        {
        }
        private class ReceiveStartEvent : EventBase
        {
        }
        private class ReceiveEvent : EventBase
        {
            public ReceiveEvent(MemoryStream content) => Content = content;
            public MemoryStream Content { get; }
        }
        private class SendEvent : EventBase
        {
            public SendEvent(MemoryStream content) => Content = content;
            public MemoryStream Content;
        }
        private class SendCompleteEvent : EventBase
        {
            /// <summary>
            /// The argument is not stored, and this form leaves IsSend false.
            /// </summary>
            public SendCompleteEvent(SendEvent previous) { }
            public SendCompleteEvent(AggregateException exception) { this.exception = exception; IsSend = true; }
            AggregateException exception;
            public readonly bool IsSend;
        }



        /// <summary>
        /// Marker state that ProcessStart enters; most handlers act only while State is Running.
        /// </summary>
        private class Running : StateBase
        {
            public Running() { }
        }
        #endregion


        #region Implementation

        #region SERVICE
        void IRawSocketService.Start(IRawSocketContext context, object rsparam)
        {
            Trace(Verbose, "M4488-21: CHAT notify service starting ...");
            // Start is queued rather than applied directly, so Context is set by ProcessStart
            // through the event queue; the workspace subscription made next is removed on entering
            // Final.
            QueueEvent(new StartEvent(context));
            Manager.CollectionChanged += OnWorkspaceChanged;
        }

        void IRawSocketService.Stop(IRawSocketContext context)
        {
            Trace(Verbose, "R5070-09: stop from raw socket context ...");
            // Stop goes through the same StopEvent handler as stops caused by errors.
            QueueEvent(new StopEvent());
        }
        #endregion


        #region NOTIFICATIONS
        private void OnWorkspaceChanged(object sender, NamespaceEventArgs e)
        {
            var pathlist = ExtractNotificationPath(e);
            // Without a change set, the event time is taken as the current UTC time.
            var changetime = e.ChangeSet?.ChangeTime ?? DateTime.UtcNow;

            Trace(Verbose, "M4549-04: CHAT change notification " + e.Code + " to notify-service:", 
                pathlist.ToSeparatorList("\n"), 
                e.ChangeSet?.ToDebugString());

            // Paths are stored before the timeout is set, so the ChangeNotifyEvent that fires
            // later finds them.
            Accumulator.AddModifiedPath(changetime, pathlist);

            // add an empty change notification event, but wait to allow
            // for notifications to aggregate in the accumulator ...
            Scheduler.SetTimeout("change-notify", 0.2, () => QueueEvent(new ChangeNotifyEvent()));
        }
        private void OnRawEvent(object sender, NotificationEventArgs args)
        {
            var i = new NotificationIndication();
            i.Kind = args.Kind;
            // Instance and Content are kept only when they are strings; values of any other type
            // become null.
            i.Instance = args.Instance as string;
            i.Content = args.Content as string;

            QueueEvent(new RawNotifyEvent(i));
        }
        private ClientStatusEventArgs ParseSessionState(UIStatusIndication indication)
        {
            var result = new ClientStatusEventArgs();
            result.SessionState = indication.SessionState;

            // Matching ignores case, and a null or unlisted SessionState maps to Unspecified.
            // Example: "Authenticated" lowers to "authenticated" and maps to ClientConnected.
            switch (indication.SessionState?.ToLower())
            {
                case "authenticated":
                case "anonymous":
                    result.StatusCode = ClientStatusCode.ClientConnected;
                    break;

                case "failed":
                    result.StatusCode = ClientStatusCode.NotOperational;
                    break;

                default:        
                    result.StatusCode = ClientStatusCode.Unspecified;
                    break;
            }
            return result;
        }
        #endregion


        private void Dispatch(object message)
        {
            // response tells whether handling ends here; when it is true, a completion without a
            // send is queued so that reading restarts.
            var response = true;

            if (message is UILogMessageCollection logs)
            {
                // Log messages are written on a pool task, and the UILogResult reply is sent once
                // that task ends, faulted or not; reading then restarts through that reply's send
                // completion, so no extra completion is queued.
                Task.Factory.StartNew(() => ReceiveUILog(logs)).
                     ContinueWith((t) => SendResponse(new UILogResult()));

                response = false;
            }
            else
            if (message is UIStatusIndication uistatus)
            {
                QueueEvent(new UIStatusEvent(uistatus));
            }
            else
            if (message != null)
            {
                Warning(true, "E4490-08: CHAT notify input [" + message + "] unsupported, ignored.");
            }

            if (response) 
                QueueEvent(new SendCompleteEvent((SendEvent)null));
        }
        private void ProcessChangeNotify(ChangeNotifyEvent e)
        {
            if (State is Running) 
            {
                // Drains everything accumulated so far; if an earlier event already drained it, an
                // empty collection is still sent.
                var changes = Accumulator.ReadChanges();
                
                Trace(Verbose, "M4549-10: forwarding " + changes.Records.Count + " notification(s) ...", ObjectDebugFormatter.ToDebugString(changes));
                SendResponse(changes);
            }
            else
                ReportUnhandledEvent(e);
        }
        private void ProcessRawNotify(RawNotifyEvent e)
        {
            if (State is Running)
            {
            }
            else
                ReportUnhandledEvent(e);
        }
        private void ProcessAppNotify(AppNotifyEvent e)
        {
            if (State is Running)
            {
                // Copies the dispatcher info into the indication type that is serialized to the
                // client.
                var i = new NotificationIndication();
                i.Kind = e.Info.Kind;
                i.Instance = e.Info.Instance;
                i.Content = e.Info.Content;

                Trace(Verbose, "M5091-15: dispatch app-event " + i.Kind.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");
                SendResponse(i);
            }
            else
                ReportUnhandledEvent(e);
        }
        private void ProcessUIStatus(UIStatusEvent e)
        {
            if (State is Running)
            {
                // Status is forwarded only when the manager also implements
                // ICollectionManagerClients; otherwise every status message logs a warning.
                if (Manager is ICollectionManagerClients c)
                {
                    c.Dispatch(ParseSessionState(e.Indication));
                }
                else
                {
                    Warning(true, "W4579-03: collection manager client status reporting was not supported.");
                }
            }
            else
                ReportUnhandledEvent(e);
        }
        private void ReceiveUILog(UILogMessageCollection logs)
        {
            int dumped = 0;

            // Nothing is logged unless the UI trace flag is on, but Dispatch still sends the
            // reply.
            if (ShowUILogs)
            {
                var list = logs.Messages ?? Enumerable.Empty<UILogMessage>();
                foreach (var m in list)
                {
                    if (!String.IsNullOrWhiteSpace(m.Message))
                    {
                        Log.Create(LogSeverity.network).
                            WithHeader("UI: " + m.Message).
                            Submit();

                        dumped++;
                    }
                }
                Trace(Verbose, "M4490-10: received " + dumped + " user-interface log messages.");
            }
        }
        private void ProcessError(ErrorEvent e)
        {
            // Errors after Final are ignored; otherwise the error is logged and the service stops
            // through the usual StopEvent path.
            if (!(State is Final))
            {
                Warning(true, "W4707-21: error in state [" + State + "], stopping:", e.Error);
                QueueEvent(new StopEvent());
            }
        }

        private void ProcessStop(StopEvent e)
        {
            // Stopping from Initial is allowed, so a stop before start still reaches Final and
            // raises Closed; a repeated stop in Final does nothing.
            if (State is Running || State is Initial)
            {
                Trace(Verbose, "M4488-22: CHAT notify service stopping.");
                SetState(new Final());
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Interlocked.Decrement(ref _instancecount);
        }


        #region Schedule parsing/serialization
        private List<string> ExtractNotificationPath(NamespaceEventArgs e)
        {
            List<string> pathlist = new List<string>();

            var cs = e.ChangeSet;
            if (cs != null)
            {
                // The callback returns true only for a container change with at least one
                // container element. A container change with no container elements has its path
                // recorded, and it and non-container changes return false.
                cs.Filter((f) => { 
                    if (f.Change.Kind.IsContainer())
                    {
                        if (!f.Change.Elements.Any((g) => g.Kind.IsContainer()))
                        {
                            pathlist.Add(f.Path.ToRootedPath());
                            return false;
                        }
                        return true;
                    }
                    return false;
                }, false);
            }
            else
            {
                // Without a change set, only the event's own path is reported, if it has one.
                var path = e.Path;
                if (path != null) 
                    pathlist.Add(path.ToRootedPath());
            }

            return pathlist;
        }
        #endregion


        private void ReadFrameReceived(Task<WebSocketFrameInfo> task)
        {
            var ex = task.Exception;
            if (ex != null)
            {
                QueueEvent(new ErrorEvent(ex));
            }
            else
            {
                var s = new MemoryStream();
                // The frame code is read before the payload is copied into a fresh buffer and is
                // passed on, so ReadContentReceived can decide what to do with that buffer.
                var code = task.Result.Code;
                Protocol.CopyToAsync(s).ContinueWith((t) => ReadContentReceived(t, s, code));
            }
        }
        private void ReadContentReceived(Task t, MemoryStream s, WebSocketCode code)
        {
            var ex = t.Exception;
            if (ex != null)
            {
                QueueEvent(new ErrorEvent(ex));
            }
            else
            {
                // Data frames, continuations included, become a ReceiveEvent that owns the buffer.
                // A close frame closes the protocol and leaves _reading set, so no further read
                // starts. Any other code is discarded and reading restarts here, since no
                // ReceiveEvent will do so.
                switch (code)
                {
                    case WebSocketCode.Continuation:
                    case WebSocketCode.Text:
                    case WebSocketCode.Binary:
                        QueueEvent(new ReceiveEvent(s));
                        break;

                    case WebSocketCode.Close:
                        s.Dispose();
                        Protocol.Close();
                        break;

                    default:
                        s.Dispose();
                        _reading = false;
                        QueueEvent(new ReceiveStartEvent());
                        break;
                }
            }
        }

        private void SendResponse(object response)
        {
            try
            {
                Trace(ShowIO, "M4488-24: CHAT <=N== [" + response + "]:", ObjectDebugFormatter.ToDebugString(response));

                    
                 var stream = new MemoryStream();
                 // Serializing into a separate buffer means a failure throws here, before anything
                 // is queued for the socket.
                 Serializer.Serialize(response, stream, true);
                 stream.Position = 0;

                 QueueEvent(new SendEvent(stream));
            }
            catch (Exception ex)
            {
                // Rethrown with the original stack trace kept.
                throw ExceptionExtensions.PreserveStackTrace(ex);
            } 
        }
        #endregion


        readonly int _id;
        private static int _seed;
        static int _instancecount;
        Lazy<WebSocketProtocol> _protocol;
        Queue<SendEvent> _sendqueue;
        /// <summary>
        /// _sending holds the message being written, or null; _reading is true from the start of a
        /// read until its content is handled or discarded.
        /// </summary>
        SendEvent _sending;
        bool _reading;
    }
}
