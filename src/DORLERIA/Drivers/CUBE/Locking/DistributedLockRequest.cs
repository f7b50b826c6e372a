/*
 * Represents one distributed lock on an anchor key as an event-driven state machine. Acquire
 * queues an event. The request then publishes a short-lived lock attachment under the anchor,
 * tagged with a random token, and asks whether the lock is held. It asks again on a timer and on
 * anchor notifications until the lock is granted, an error occurs or the deadline passes. The
 * asynchronous CUBE calls never change state themselves; their continuations queue completion
 * events, which the Process handlers turn into transitions. The Acquire task completes on entering
 * Granted or Failed, or with ObjectDisposedException at Final. Release detaches the attachment,
 * and Dispose also queues a release that goes on through Disposing to Final, where the timer,
 * listener and parent registration are removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using Security.Context;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;


using DORLERIA.Publications;
using DORLERIA.Repositories;


namespace DORLERIA.Drivers.CUBE.Locking
{
    /// <summary>
    /// Explicit distributed lock acquisition request handle.  The request, with its artificial lock object, is an asynchronous
    /// state machine that is driven from a worker thread.  The caller must explicitly enqueue a release event to relinquish
    /// the distributed lock.
    /// </summary>
    internal class DistributedLockRequest : StatefulObject, IDistributedLockHandle
    {
        /// <summary>
        /// Shared by all lock requests; gives each one the distinct _id shown in ToString.
        /// </summary>
        static int _seed;

        /// <summary>
        /// Implements the CUBE repository API for the distributed locking.  The locking driver.
        /// </summary>
        protected CubeLockingDriver Parent { get; }

        /// <summary>
        /// Artificial publication anchor key.
        /// </summary>
        public byte[] AnchorKey { get; }

        /// <summary>
        /// Distributed lock token.
        /// </summary>
        public byte[] Token { get; }

        /// <summary>
        /// Database string identifier for the token.
        /// </summary>
        internal string TokenKey { get; }

        /// <summary>
        /// True if this is an exclusive lock, rather than a shared lock.
        /// </summary>
        public bool Exclusive { get; }

        /// <summary>
        /// Access control scope name.
        /// </summary>
        public string Scope { get; }

        INotificationListener _listener;

        /// <summary>
        /// Only used in ToString, for example CUBEDLM(7).
        /// </summary>
        int _id;


        /// <summary>
        /// The pending Acquire event; CompleteTrigger clears it so its task is completed only once.
        /// </summary>
        AcquireEvent Trigger { get; set; }
        /// <summary>
        /// Set from the acquire's time-out; once past it, the request fails instead of waiting
        /// again.
        /// </summary>
        DateTime? Deadline { get; set; }
        /// <summary>
        /// Decides, after the detach completes, whether the request stops at Released or goes on to
        /// Disposing and Final.
        /// </summary>
        bool WasDisposed { get; set; }

        /// <summary>
        /// Fetched from the parent on the first install and reused afterwards.
        /// </summary>
        INotificationService _notifications;
        /// <summary>
        /// Set before the install starts, so repeated entries into Waiting register only once; it
        /// also limits unregistration to requests that installed a listener.
        /// </summary>
        bool WasSubscribed { get; set; }

        /// <summary>
        /// Content type that marks an attachment as a lock attachment.
        /// </summary>
        public string LockContentType => "x-cube/P4609-39-DLM";
        /// <summary>
        /// Each lock attachment expires this many seconds after it is built, so an attachment that
        /// is never detached lapses by itself.
        /// </summary>
        public double MaximumLockLifeTime => 30.0; // 30 seconds, in case lock attachment wasn't released
        /// <summary>
        /// Seconds between inquiries while Waiting.
        /// </summary>
        double InquiryInterval => 3.0; // 3 seconds

        public ICUBE4365Client Client => Parent.Client;
        public ISecurityContext Security => Parent.Security;


        /// <summary>
        /// Return the human readable definition of this object.
        /// </summary>
        public override string ToString() => "CUBEDLM(" + _id.ToString() + ")";

        /// <summary>
        /// Construct a lock request using the specified driver.
        /// </summary>
        /// <param name="parent">Parent lock request manager instance.</param>
        /// <param name="anchorkey">Artificial anchor for the distributed lock.</param>
        /// <param name="exclusive">True if the lock is exclusive, false if it shared.</param>
        /// <param name="scope">Access control scope as appropriate.</param>
        public DistributedLockRequest(CubeLockingDriver parent, byte[] anchorkey, bool exclusive = true, string scope = null)
        {
            // The anchor key is checked before the parent, so if both are null the error names
            // anchorkey.
            AnchorKey = anchorkey ?? throw new ArgumentNullException(nameof(anchorkey));
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            Exclusive = exclusive;
            Scope = scope;
            _id = Interlocked.Increment(ref _seed);

            // A fresh random token for each request; TokenKey is its base32 text form.
            Token = CreateToken();
            TokenKey = Token.ToBase32();

            // Maps each event type to its handler; the StatefulObject base dispatches the events
            // queued by QueueEvent.
            AddHandler<AcquireEvent>(ProcessAcquire);
            AddHandler<SubscribeCompleteEvent>(ProcessSubscribeComplete);
            AddHandler<NotificationStatusEvent>(ProcessNotificationStatus);
            AddHandler<AnchorAttachmentEvent>(ProcessAnchorAttachment);
            AddHandler<InquiryCompleteEvent>(ProcessInquiryComplete);
            AddHandler<InquiryStartEvent>(ProcessInquiryStart);
            AddHandler<ReleaseEvent>(ProcessRelease);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CubeLockingDriver));

        /// <summary>
        /// Calls to TraceLock are left out of builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        void TraceLock(string message)
        {
            if (Verbose)
            {
                // Exclusive locks log at debugx and shared locks at debug.
                Log.Create(Exclusive ? LogSeverity.debugx : LogSeverity.debug)
                    .WithHeader("M4610-04: CDLM " + message + " " + DigestFormatter.To20String(AnchorKey)).Submit();
            }
        }


        #region Implementation
        protected override void Dispose(bool disposing)
        {
            // Disposal is asynchronous: the flag makes the detach completion continue to
            // Disposing, and the request reaches Final only after the detach finishes.
            WasDisposed = true;
            QueueEvent(new ReleaseEvent());
        }
        #endregion



        #region API
        /// <summary>
        /// Acquires the lock, potentially waiting.  It is important the objective holder releases the lock with
        /// Dispose() on the cancellation path to fail to acquire.
        /// </summary>
        /// <param name="timeout">Time-out if the lock can't be acquired.</param>
        public Task Acquire(TimeSpan? timeout = null) => QueueEvent(new AcquireEvent(timeout)).Task;
        #endregion


        #region State-Machine
        /// <summary>
        /// State handler.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            switch (snew)
            {
                case Subscribing _:
                    // The continuation runs whether or not the attach succeeded; t.Exception is
                    // null on success, and ProcessSubscribeComplete branches on that.
                    AttachRequest().ContinueWith(t => QueueEvent(new SubscribeCompleteEvent(t.Exception)));
                    break;

                case Inquiry _:
                    // The result is read only from a completed task, so a failing inquiry reaches
                    // Inquiry's error branch.
                    InquiryRequest().ContinueWith(t => QueueEvent(new InquiryCompleteEvent(t.Exception, t.Status == TaskStatus.RanToCompletion && t.Result)));
                    break;

                case Failed c:
                    // Completes the Acquire task with the error that caused the failure.
                    CompleteTrigger(c.Error);
                    break;

                case Granted _:
                    // Completes the Acquire task successfully; the lock is held until Release or
                    // Dispose.
                    CompleteTrigger();
                    break;

                case Waiting _:
                    // A timer is armed on every entry to Waiting, so polling continues until
                    // granted, released, failed or past the time-out.
                    if (DateTime.UtcNow >= Deadline)
                    {
                        // Reached only when Deadline has a value, because comparing with a null
                        // Deadline is false; an Acquire without a time-out keeps polling
                        // indefinitely.
                        QueueEvent(new ErrorEvent(new TimeoutException("E4609-44: lock not acquired within the time-out.")));
                        break;
                    }
                    ScheduleTimer();
                    if (!WasSubscribed)
                    {
                        WasSubscribed = true;
                        // The handler for NotificationStatusEvent does nothing, so a failed
                        // install leaves the timer as the only thing that starts the next inquiry.
                        NotificationsInstall().ContinueWith(t => QueueEvent(new NotificationStatusEvent(t.Exception)));
                    }
                    break;

                case Releasing _:
                    // The detach reuses SubscribeCompleteEvent for its completion; the handler's
                    // Releasing branch moves the request on.
                    DetachRequest().ContinueWith(t => QueueEvent(new SubscribeCompleteEvent(t.Exception)));
                    break;

                case Disposing _:
                    // Disposing is passed through immediately by queuing the event that leads to
                    // Final.
                    QueueEvent(new DisposeEvent());
                    break;

                case Final _:
                    OnEnterFinal();
                    break;
            }
        }



        /// <summary>
        /// Release resources on entering the final state.
        /// </summary>
        void OnEnterFinal()
        {
            // Fails a still-pending Acquire with ObjectDisposedException; if the trigger was
            // already completed it is null and nothing happens.
            CompleteTrigger(new ObjectDisposedException(nameof(DistributedLockRequest)));
            // Cancels any poll timer armed for this request, so no InquiryStartEvent arrives after
            // Final.
            TimerScheduler.Instance.CancelTimeout(this);

            NotificationsUnRegister();
            // The parent stops tracking this request once it has reached Final.
            Parent.UnRegister(this);
        }


        void ScheduleTimer()
        {
            // The last inquiry runs at the deadline when that comes before the next poll.
            var interval = Math.Min(InquiryInterval, (Deadline - DateTime.UtcNow)?.TotalSeconds ?? InquiryInterval);
            // When the timer fires it only queues an event; the transition happens on the state
            // machine's own dispatch.
            TimerScheduler.Instance.SetTimeout(this, interval, () => QueueEvent(new InquiryStartEvent()));
        }
        #endregion

        #region State-Transition-Handlers
        void ProcessAcquire(AcquireEvent e)
        {
            bool submitted = false;
            Exception error = null;
            try
            {
                // Acquire is accepted only once and only from the initial state; a second Acquire,
                // or one after a release, fails its own task and leaves the original trigger
                // untouched.
                if (State is Initial)
                {
                    Trigger = e;
                    // A null timeout gives a null Deadline; a 10-second timeout sets the deadline
                    // 10 s from now in UTC.
                    Deadline = DateTime.UtcNow + e.Timeout;
                    SetState(new Subscribing());
                    submitted = true;
                }
                else throw new InvalidOperationException("E4609-40: cannot acquire in state [" + State?.ToString() + "].");
            }
            catch (Exception x)
            {
                error = x;
            }

            if (!submitted)
            {
                // Only reached with an error, so the rejected Acquire's task faults at once.
                e.Complete(error);
            }
        }


        void ProcessSubscribeComplete(SubscribeCompleteEvent e)
        {
            switch (State)
            {
                case Subscribing _:
                    if (e.Error == null)
                    {
                        SetState(new Inquiry());
                    }
                    else
                    {
                        // Routed through ErrorEvent so that every failure goes to Failed through
                        // ProcessError.
                        QueueEvent(new ErrorEvent(e.Error));
                    }
                    break;

                case Releasing _:
                    // The detach's e.Error is not examined; either way the request proceeds to
                    // Released, or to Disposing when Dispose was called.
                    if (!WasDisposed) {
                        SetState(new Released());
                    }
                    else
                    {
                        SetState(new Disposing());
                    }
                    break;

                default: ReportUnhandledEvent(e); break;
            }
        }


        void ProcessNotificationStatus(NotificationStatusEvent e)
        {
        }

        /// <summary>
        /// A notification about the anchor cuts the poll short when Waiting and is ignored in every
        /// other state; a poll timer armed earlier may still fire, and ProcessInquiryStart reports
        /// that as unhandled.
        /// </summary>
        void ProcessAnchorAttachment(AnchorAttachmentEvent e)
        {
            switch (State)
            {
                case Waiting _: SetState(new Inquiry()); break;
            }
        }

        void ProcessInquiryStart(InquiryStartEvent e)
        {
            switch (State)
            {
                case Waiting _:
                    SetState(new Inquiry());
                    break;

                default:
                    ReportUnhandledEvent(e);
                    break;
            }
        }

        void ProcessInquiryComplete(InquiryCompleteEvent e)
        {
            switch (State)
            {
                case Inquiry _:
                    if (e.Error == null)
                    {
                        // Not granted means entering Waiting again, which either fails on the
                        // deadline or arms another poll.
                        if (e.Granted)
                        {
                            SetState(new Granted());
                        }
                        else
                        {
                            SetState(new Waiting());
                        }
                    }
                    else
                    {
                        // A failed inquiry goes to Failed through ProcessError instead of
                        // retrying.
                        QueueEvent(new ErrorEvent(e.Error));
                    }
                    break;

                default:
                    ReportUnhandledEvent(e);
                    break;
            }
        }


        /// <summary>
        /// A release is accepted from any state except Final and Releasing, including Initial,
        /// Waiting, Granted and Failed; a second release while Releasing is silently dropped.
        /// </summary>
        void ProcessRelease(ReleaseEvent e)
        {
            switch (State)
            {
                case Final _:
                    ReportUnhandledEvent(e);
                    return;

                case Releasing _:
                    return;
            }

            SetState(new Releasing());
        }


        void ProcessDispose(DisposeEvent e)
        {
            // Guards against entering Final twice, which would otherwise repeat the cleanup in
            // OnEnterFinal.
            if (!(State is Final))
            {
                SetState(new Final());
            }
        }


        void ProcessError(ErrorEvent e)
        {
            switch (State)
            {
                // Errors arriving in Failed, Disposing or Final are dropped, so only the first
                // error decides the Failed state and the Acquire result.
                case Failed _: return;
                case Disposing _: return;
                case Final _: return;
            }

            // The error is reduced to its significant part before it is logged and stored.
            var error = e.Error.PruneToSignificant();
            Warning(true, "W4609-43: failed in state [" + State?.ToString() + "]: " + error.Message, error);

            // Entering Failed completes the pending Acquire with this pruned error.
            SetState(new Failed(error));
        }
        #endregion


        #region Notifications
        async Task NotificationsInstall()
        {
            _notifications = _notifications ?? await Parent.Notifications;
            // Registers for notifications keyed by the anchor key, so any notice about this anchor
            // wakes the request.
            await _notifications.RegisterListener(AnchorKey, NotificationReceive);
        }

        void NotificationReceive(object sender, DORLERIA.Notifications.NotificationEventArgs e)
        {
            // The notification's contents are not examined; any notice just prompts a new inquiry.
            QueueEvent(new AnchorAttachmentEvent());
        }

        void NotificationsUnRegister()
        {
            if (WasSubscribed)
            {
                // _notifications can still be null if the install had not finished fetching it,
                // hence the null-conditional call.
                _notifications?.UnRegisterListener(AnchorKey, NotificationReceive);
            }
        }
        #endregion


        #region CUBE-API
        AttachParameters BuildAttachmentParameters()
        {
            AttachParameters par = new AttachParameters();
            // Each call stamps a new expiry from now, so the attachment built for the attach
            // expires MaximumLockLifeTime seconds after it is built.
            par.Expires = DateTime.UtcNow.AddSeconds(MaximumLockLifeTime);
            par.ContentType = LockContentType;
            // The index records the lock kind: "X" for exclusive and "S" for shared.
            par.Index = Exclusive ? "X" : "S";
            // The token serves as the content key; the detach builds the same parameters with this
            // token.
            par.ContentKey = Token;
            return par;
        }

        /// <summary>
        /// Only user that can read and change scope can be readers.
        /// </summary>
        AttachmentAccessControl BuildAccessControl()
        {
            // Without an explicit scope, read access is granted to the parent driver's user name
            // alone.
            string scope = Scope ?? Parent.UserName;
            AttachmentAccessControl acl = new AttachmentAccessControl();
            acl.Entries = new List<AccessControlEntry>();
            acl.Entries.Add(new AccessControlEntry() { UserName = scope, Privilege = AccessPrivilege.Read });
            return acl;
        }


        async Task<AttachResponse> AttachRequest()
        {
            var apar = BuildAttachmentParameters();
            // The access control is assigned before signing, so the parameters handed to the
            // signer are already complete.
            apar.AccessControl = BuildAccessControl();

            if (Security != null)
            {
                // Without a security context the attachment is sent unsigned.
                apar.Signature = Security.ComputeAttachmentSignature(AnchorKey, apar);
            }

            var response = await Client.Attach(AnchorKey, new AttachParameters[] { apar });
            return response;
        }

        async Task<AttachResponse> DetachRequest()
        {
            // Any listener held in _listener is disposed and cleared before the detach is sent.
            _listener?.Dispose();
            _listener = null;

            var apar = BuildAttachmentParameters();
            // Same anchor, index and token as the attach, with the action switched to detach.
            apar.ActionCode = AttachAction.Detach;

            return await Client.Attach(AnchorKey, new AttachParameters[] { apar });
        }

        Task<bool> InquiryRequest()
        {
            // Each inquiry builds a new DistributedLockQuery over this request and returns its
            // answer.
            return new DistributedLockQuery(this).IsLockHeld();
        }
        #endregion


        /// <summary>
        /// Create an globally-unique (probably) token to use in locking attachment publication.
        /// </summary>
        static byte[] CreateToken()
        {
            // Thirty-two bytes from the cryptographic generator, 256 bits, make a clash between
            // two requests' tokens very unlikely.
            var random = new byte[32];
            System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(random);
            return random;
        }


        void CompleteTrigger(Exception error = null)
        {
            // The trigger is read and cleared before completion, so a later Granted, Failed or
            // Final finds nothing left to complete.
            var trigger = Trigger;
            if (trigger != null)
            {
                Trigger = null;
                // The completion runs on DeferredCompletionWorker's queue rather than inside the
                // current state handler.
                DeferredCompletionWorker.Instance.QueueWork(() => trigger.Complete(error));
            }
        }


        #region Event-Class-Definitions
        /// <summary>
        /// Lock states; Initial and Final come from the StatefulObject base.
        /// </summary>
        class Subscribing : StateBase { }

        class Inquiry : StateBase { }

        class Granted : StateBase { }

        class Waiting : StateBase { }

        class Releasing : StateBase { }

        class Released : StateBase { }

        class Disposing : StateBase { }

        /// <summary>
        /// Carries the error that the pending Acquire is completed with.
        /// </summary>
        class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) { Error = error; }
        }

        /// <summary>
        /// Waitable event whose Task is what Acquire returns.
        /// </summary>
        class AcquireEvent : WaitableEventTaskBase<int>
        {
            public TimeSpan? Timeout;
            public AcquireEvent(TimeSpan? timeout) { Timeout = timeout; }
        }

        /// <summary>
        /// Reports completion of both the attach and the detach, told apart by the current state.
        /// </summary>
        class SubscribeCompleteEvent : EventBase
        {
            public Exception Error { get; }
            public SubscribeCompleteEvent(Exception error) { Error = error; }
        }

        class InquiryStartEvent : EventBase { }

        /// <summary>
        /// Granted is false whenever the inquiry task did not run to completion.
        /// </summary>
        class InquiryCompleteEvent : EventBase
        {
            public Exception Error { get; }
            public bool Granted { get; }
            public InquiryCompleteEvent(Exception error, bool granted) { Granted = granted; Error = error; }
        }

        class NotificationStatusEvent : EventBase
        {
            public Exception Error { get; }
            public NotificationStatusEvent(Exception error) { Error = error; }
        }

        class AnchorAttachmentEvent : EventBase { }

        class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) { Error = error; }
        }


        class ReleaseEvent : EventBase { }

        class DisposeEvent : EventBase { }
        #endregion
    }
}
