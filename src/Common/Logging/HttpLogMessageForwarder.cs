/*
 * Forwards log messages to an HTTP endpoint in batches, using a state machine whose handlers run
 * as queued events. Submit appends to a locked queue and schedules a send. The machine connects
 * with a "setup" request, waits 500 ms in Delay to gather messages, then POSTs batches of up to 64
 * serialized messages to "submit" until the queue is empty. Each request runs asynchronously and
 * reports back by queuing a result or error event, so state changes happen only in the handlers. A
 * failure pauses in Failed for 5 seconds before reconnecting, and disposal flushes what is queued
 * before the timer is released and the object reaches Final.
 */
namespace Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.Stateful;

    public class HttpLogMessageForwarder : StatefulObject, ILogFollower
    {
        /// <summary>
        /// Messages waiting to be sent, oldest first. Access is guarded by locking on the list
        /// itself, because Submit runs on caller threads while sends read and trim the list.
        /// </summary>
        private readonly List<ILogMessage> _submitqueue;

        /// <summary>
        /// One-shot timer used for both the Delay batching pause and the Failed retry pause. Its
        /// callback only queues a TimerEvent, so the handling runs in order with the other events.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Holds the DisposeEvents whose callers must stay blocked until Cleanup completes them.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;

        /// <summary>
        /// True while the timer is armed, so that entering Delay again does not push the pending
        /// send further out.
        /// </summary>
        private bool _timerenabled = false;

        /// <summary>
        /// Once set, Submit ignores new messages, and an emptied queue or an error leads to
        /// Disposing instead of Connected or Failed.
        /// </summary>
        private bool _wasdisposed;

        /// <summary>
        /// Base URL that request paths such as setup and submit are combined with. It is null until
        /// set by the constructor or a ConnectEvent, and a scheduled submit does not start
        /// connecting without it.
        /// </summary>
        public string Location { get; private set; }

        protected LogMessageBinarySerializer Serializer { get; }

        public HttpLogMessageForwarder()
        {
            this.Serializer = new LogMessageBinarySerializer();

            this._submitqueue = new List<ILogMessage>();

            // Created with no due time, so the timer stays idle until EnableTimer calls Change.
            _timer = new System.Threading.Timer((e) => QueueEvent(new TimerEvent()));

            // Each event type maps to one handler. The handlers read and change State, so every
            // transition follows from which event arrives in which state.
            this.AddHandler<ConnectEvent>(ProcessConnect);
            this.AddHandler<SubmitScheduleEvent>(ProcessSubmitSchedule);
            this.AddHandler<SubmitResultEvent>(ProcessSubmitResult);
            this.AddHandler<SubmitTriggerEvent>(ProcessSubmitTrigger);
            this.AddHandler<DiscoverResultEvent>(ProcessDiscoverResult);
            this.AddHandler<DiscoverSetupEvent>(ProcessDiscoverSetup);
            this.AddHandler<TimerEvent>(ProcessTimer);
            this.AddHandler<ErrorEvent>(ProcessError);
            this.AddHandler<ProcessExitEvent>(ProcessExit);
            this.AddHandler<DisposeEvent>(ProcessDispose);
            this.AddHandler<CleanupCompletedEvent>(ProcessCleanupCompleted);

            this._disposewaiters = new WaitableEventQueue<DisposeEvent>();
        }

        /// <summary>
        /// Sets only Location; the state stays Initial until the first submitted message schedules
        /// a connect.
        /// </summary>
        public HttpLogMessageForwarder(string url) : this()
        {
            this.Location = url;
        }

        // ===================================================================
        #region StatefulObject Overrides

        protected override bool ShowEvents => true;

        protected override bool ShowState => false;

        /// <summary>
        /// Controls TraceIO output in derived classes and is off by default.
        /// </summary>
        protected virtual bool ShowIO => false;

        #endregion
        // ===================================================================
        #region Semi-Public Members

        [Conditional("VERBOSE")]
        protected void TraceIO(string message, params object[] data)
        {
            // Because of the Conditional attribute, calls to TraceIO are compiled out unless
            // VERBOSE is defined.
            Trace(this.ShowIO, message, data);
        }

        #endregion
        // ===================================================================
        #region StatefulObject Overrides

        protected override void SubmitLog(ILogMessageTemplate log)
        {
        }

        #endregion
        // ===================================================================
        #region Initial Members

        protected override void Dispose(bool disposing)
        {
            // Blocks the caller until the queued DisposeEvent completes, which can be after the
            // remaining messages have been sent or a request has failed.
            if (!this.IsProcessing)
            {
                QueueEvent(new DisposeEvent()).Wait();
            }
            else
            {
                // When IsProcessing is true, no event is queued and nothing is disposed; only a
                // warning is reported.
                Warning(true, "W4507-10: cannot dispose while processing.");
            }
        }

        /// <summary>
        /// Runs on entering Disposing. It stops the timer, releases the blocked dispose callers,
        /// then queues CleanupCompletedEvent so that the move to Final happens as a separate event.
        /// </summary>
        private void Cleanup()
        {
            // Terminate Timer
            this._timer.Dispose();

            // Complete Dispose Waiters
            this._disposewaiters.Complete(null, null);

            // Queue the Completed Event.
            QueueEvent(new CleanupCompletedEvent());
        }

        #endregion
        // ===================================================================
        #region Overrides

        protected override void OnEnterState(StateBase snew)
        {
            // The base behaviour runs first. Each branch then starts the action tied to the new
            // state, so a SetState call in a handler is what sets off the next request or timer.
            base.OnEnterState(snew);

            if (snew is Connecting)
            {
                // The setup request is left to a queued event, which is handled after this
                // transition.
                QueueEvent(new DiscoverSetupEvent());
            }
            else if (snew is Delay)
            {
                // If the timer is already armed, its pending TimerEvent will end this Delay, so
                // the timer is not restarted.
                if (!this._timerenabled)
                {
                    EnableTimer(timems: 500);
                }
            }
            else if (snew is Sending)
            {
                QueueEvent(new SubmitTriggerEvent());
            }
            else if (snew is Failed)
            {
                // Failed re-arms the timer for a 5 second pause, which ends in Connecting with
                // WasFailed set.
                EnableTimer(timems: 5000);
            }
            else if (snew is Disposing)
            {
                Cleanup();
            }
        }

        #endregion
        // ===================================================================
        #region Event Handlers

        private void ProcessConnect(ConnectEvent e)
        {
            var success = false;
            Exception error = null;
            try
            {
                // Connecting is allowed only from Initial, and the given URI replaces any Location
                // set by the constructor.
                if (this.State is Initial)
                {
                    Location = e.URI;
                    SetState(new Connecting(wasfailed: false));
                    success = true;
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }
            catch (Exception ex)
            {
                
                error = ex;
            }

            // The waitable event is completed here only when the connect was rejected or threw,
            // passing the exception, or null for a wrong state.
            if (!success)
            {
                e.Complete(error);
            }
        }

        private void ProcessDiscoverSetup(DiscoverSetupEvent e)
        {
            if (this.State is Connecting)
            {
                // The continuation runs outside event processing, so it reports back only by
                // queuing events; a faulted request becomes an ErrorEvent.
                SendDiscoverRequest()
                    .ContinueWith((t) =>
                    {
                        var ex = t.Exception;
                        if (ex != null)
                        {
                            QueueEvent(new ErrorEvent(ex));
                        }
                        else
                        {
                            QueueEvent(new DiscoverResultEvent());
                        }
                    });
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessDiscoverResult(DiscoverResultEvent e)
        {
            if (this.State is Connecting s)
            {
                // WasFailed means this connect is a retry after Failed, so success here is logged
                // as a recovery.
                if (s.WasFailed)
                {
                    Log.Create(LogSeverity.success)
                        .WithHeader("M4496-02: HLF connection to " + Location + " recovered.")
                        .Submit();
                }
                // With nothing queued the forwarder goes idle, or straight to Disposing if
                // disposal was requested meanwhile. Otherwise the 500 ms Delay starts before
                // sending.
                if (0 == this._submitqueue.Count)
                {
                    SetState(this._wasdisposed ? (StateBase)new Disposing() : new Connected());
                }
                else
                {
                    SetState(new Delay());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessSubmitSchedule(SubmitScheduleEvent e)
        {
            if (this.State is Initial)
            {
                // Without a Location the message stays queued in Initial and no connect is
                // attempted.
                if (this.Location != null)
                {
                    SetState(new Connecting(false));
                }
            }
            else if (this.State is Connected)
            {
                // The first message after an idle period starts the batching pause.
                SetState(new Delay());
            }
            else if (this.State is Connecting || this.State is Delay)
            {
                // A send is already on its way in these states and will pick up the new message,
                // so nothing changes.
                return;
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessSubmitTrigger(SubmitTriggerEvent e)
        {
            if (this.State is Sending)
            {
                // The continuation queues the count of messages actually sent, or an ErrorEvent if
                // the request faulted.
                this.SendSubmitRequest()
                    .ContinueWith((t) =>
                    {
                        var ex = t.Exception;
                        if (ex != null)
                        {
                            QueueEvent(new ErrorEvent(ex));
                        }
                        else
                        {
                            QueueEvent(new SubmitResultEvent(t.Result));
                        }
                    });
            }
        }

        private void ProcessSubmitResult(SubmitResultEvent e)
        {
            if (this.State is Sending)
            {
                lock (this._submitqueue)
                {
                    // Removes exactly the batch just sent from the front, while messages submitted
                    // during the request sit behind it and stay. For example, with 100 queued, 64
                    // are sent and removed; the remaining 36 trigger another send, after which the
                    // queue is empty.
                    this._submitqueue.RemoveRange(0, e.NumberOfMessages);

                    if (0 < this._submitqueue.Count)
                    {
                        // Further batches go out straight away, without another Delay.
                        QueueEvent(new SubmitTriggerEvent());
                    }
                    else if (!this._wasdisposed)
                    {
                        SetState(new Connected());
                    }
                    else
                    {
                        SetState(new Disposing());
                    }
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessTimer(TimerEvent e)
        {
            // Cleared first, because the one-shot timer is spent whichever state it finds.
            this._timerenabled = false;

            if (this.State is Delay)
            {
                SetState(new Sending());
            }
            else if (this.State is Failed)
            {
                // Retries after the 5 second pause, marked as a retry so that a repeated failure
                // is not logged again.
                SetState(new Connecting(true));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // Errors arriving while already Failed are dropped, so the retry timer is armed once
            // per failure.
            if (!(this.State is Failed))
            {
                var error = e.Error?.PruneToSignificant();

                // During a retry after Failed the error is not logged. A server that stays down
                // therefore yields one error entry and later one recovery message, not one entry
                // per attempt.
                var wasfailed = (this.State as Connecting)?.WasFailed == true;
                if (!wasfailed)
                {
                    Log.CreateError()
                        .WithHeader($"E4284-22: HLF error in state [{this.State}]: {error.Message}")
                        .WithExceptionData(error)
                        .Submit();
                }

                // After disposal was requested, a failure leads to Disposing, so disposal finishes
                // even with messages still queued.
                SetState(this._wasdisposed ? (StateBase)new Disposing() : new Failed());
            }
        }

        private void ProcessExit(ProcessExitEvent e)
        {
            // Skips the rest of the batching pause so that queued messages are sent at once.
            if (this.State is Delay)
            {
                SetState(new Sending());

            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            var pending = false;

            // No request is running in these states, so the object goes straight to Final and the
            // event is completed below without waiting.
            if (this.State is Initial || this.State is Failed)
            {
                SetState(new Final());
            }
            else if (this.State is Final)
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                if (!this._wasdisposed)
                {
                    // Set only on the first DisposeEvent; later ones skip this and only add
                    // another waiter.
                    this._wasdisposed = true;

                    // A pending Delay is cut short so that the queue is flushed now.
                    if (this.State is Delay)
                    {
                        SetState(new Sending());
                    }
                }

                // The event completes when Cleanup releases the waiters. This happens only once
                // the queue is empty or a request has failed, and the state has passed through
                // Disposing.
                pending = this._disposewaiters.Enqueue(e);

                // Connected has nothing queued, so disposal starts at once; other states reach
                // Disposing when their current step finishes.
                if (this.State is Connected)
                {
                    SetState(new Disposing());
                }
            }

            if (!pending)
            {
                // Nothing to wait for, just finish the event so that the disposer
                // isn't blocked.
                e.Complete(null);
            }
        }

        private void ProcessCleanupCompleted(CleanupCompletedEvent e)
        {
            // CleanupCompletedEvent is queued by Cleanup, so this is the last step of disposal.
            if (this.State is Disposing)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        #endregion
        // ===================================================================
        #region Public APIs

        public void Connect(string url) => QueueEvent(new ConnectEvent(url));

        public void Disconnect() => QueueEvent(new DisconnectEvent());

        /// <summary>
        /// Can be called from any thread. Adding happens under the lock, and SubmitScheduleEvent is
        /// queued only when the queue goes from empty to one message; for example, three messages
        /// submitted back to back produce one event.
        /// </summary>
        public void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            if (!this._wasdisposed)
            {
                lock (this._submitqueue)
                {
                    this._submitqueue.Add(log);

                    if (1 == this._submitqueue.Count)
                    {
                        QueueEvent(new SubmitScheduleEvent());
                    }
                }
            }
        }

        #endregion
        // ===================================================================
        #region Private Utilities

        private void EnableTimer(int timems)
        {
            this._timerenabled = true;
            // A period of Infinite makes each call fire once, and calling again replaces the
            // pending due time.
            this._timer.Change(timems, System.Threading.Timeout.Infinite);
        }

        private async Task SendDiscoverRequest()
        {
            var request = CreateRequest("setup");

            // Only success or failure of the setup request matters; the response is disposed
            // unread.
            using var response = (HttpWebResponse)await request.GetResponseAsync();
        }


        private async Task<int> SendSubmitRequest()
        {
            List<ILogMessage> messagestosubmit;
            
            lock (this._submitqueue)
            {
                // Takes a copy of at most the 64 oldest messages under the lock, so the request
                // works on the copy while Submit keeps appending.
                messagestosubmit = this._submitqueue.Take(64).ToList();
            }

            var buffer = new MemoryStream();
            Serializer.SerializeToStream(buffer, messagestosubmit);
            // Rewinds the buffer so that CopyTo sends the serialized bytes from the start.
            buffer.Position = 0;

            var request = CreateRequest("submit");
            request.Method = "POST";
            request.ContentType = "x-application/r4285-03";
            // The body is written synchronously before the response is awaited.
            using (var s = request.GetRequestStream())
            {
                buffer.CopyTo(s);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException ex)
            {
                // A WebException is rethrown through PreserveStackTrace, so the faulted task
                // carries it on to the ErrorEvent.
                throw ex.PreserveStackTrace();
            }
            // The response is closed, so its connection can carry the next batch.
            response.Dispose();

            // The count lets ProcessSubmitResult remove exactly this batch from the queue.
            return messagestosubmit.Count;
        }

        private HttpWebRequest CreateRequest(string relativepath = null)
        {
            // Paths such as "setup" and "submit" are joined to Location by UriConverter.Combine.
            var url = UriConverter.Combine(Location, relativepath);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ServerCertificateValidationCallback += CheckCert;
            request.PreAuthenticate = true;
            
            return request;
        }

        private bool CheckCert(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (certificate is X509Certificate2 cert)
            {
                Trace(true, $"M4295-02: LOG certificate {cert.SubjectName.Name} check suppressed ({sslPolicyErrors.ToString()}).");
            }
            else
            {
                Trace(true, $"M4285-22: LOG check cert suppressed ({sslPolicyErrors.ToString()}).");
            }

            // The server certificate is accepted only when no SSL policy errors were reported; the
            // trace line above is written either way.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

   
        #endregion
        // ===================================================================
        #region State Descriptors

        private class Connecting : StateBase
        {
            /// <summary>
            /// True when this connect follows Failed. It decides whether success logs a recovery
            /// and whether an error is logged.
            /// </summary>
            public bool WasFailed { get; }

            public Connecting(bool wasfailed)
            {
                this.WasFailed = wasfailed;
            }
        }

        private class Connected : StateBase
        {
            public Connected()
            {

            }
        }

        private class Delay : StateBase
        {
            public Delay()
            {

            }
        }

        private class Sending : StateBase
        {
            public Sending()
            {

            }
        }

        private class Failed : StateBase
        {
            public Failed()
            {

            }
        }

        private class Disposing : StateBase
        {
            public Disposing()
            {

            }
        }
        #endregion
        // ===================================================================
        #region Event Descriptors

        private class ConnectEvent : WaitableEventBase
        {
            /// <summary>
            /// Becomes Location when the connect is accepted.
            /// </summary>
            public string URI { get; }

            public ConnectEvent(string uri)
            {
                this.URI = uri;
            }
        }

        private class DiscoverSetupEvent : EventBase
        {
            public DiscoverSetupEvent()
            {

            }
        }


        private class DiscoverResultEvent : EventBase
        {
            public DiscoverResultEvent()
            {

            }
        }

        private class TimerEvent : EventBase
        {
            public TimerEvent()
            {

            }
        }

        private class SubmitScheduleEvent : EventBase
        {
            public SubmitScheduleEvent()
            {

            }
        }

        private class SubmitTriggerEvent : EventBase
        {
            public SubmitTriggerEvent()
            {

            }
        }

        private class SubmitResultEvent : EventBase
        {
            /// <summary>
            /// How many messages the completed request carried; this many are removed from the head
            /// of the queue.
            /// </summary>
            public int NumberOfMessages { get; }

            public SubmitResultEvent(int count)
            {
                this.NumberOfMessages = count;
            }
        }

        private class DisconnectEvent : EventBase
        {
            public DisconnectEvent()
            {

            }
        }

        private class ProcessExitEvent : EventBase
        {
            public ProcessExitEvent()
            {

            }
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
        }

        /// <summary>
        /// Waitable, because Dispose(bool) blocks on it. It completes either at once or when
        /// Cleanup releases the waiters.
        /// </summary>
        private class DisposeEvent : WaitableEventBase
        {
            public DisposeEvent()
            {

            }
        }

        private class CleanupCompletedEvent : EventBase
        {
            public CleanupCompletedEvent()
            {

            }
        } 
        #endregion
    }
}
