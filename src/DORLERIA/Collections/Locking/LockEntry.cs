/*
 * Runs an event-driven state machine that queues and grants lock requests for one path. GetWaiter
 * queues an enqueue event, the handle joins a FIFO waiter queue, FlushQueue moves it to the active
 * set when its mode fits, and a grant event then signals it. A handle whose domain lies above
 * LockDomain.Master first needs escalation: the entry takes a distributed lock from the master
 * repository and pulls its replication. When the last active handle leaves, the entry pushes back
 * and releases that lock before returning to Idle. Releases, including timeouts found by OnTick,
 * go through the same event queue.
 */
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using Common;
using Common.Stateful;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Collections.Data;

namespace DORLERIA.Collections.Locking
{
    /// <summary>
    /// An object that manages queuing of lock acquisition requests and their
    /// aggregation.
    /// </summary>
    internal class LockEntry : StatefulObject, ILockEntry
    {
        /// <summary>
        /// Guards _waiters, _active and _lockwaste, which threads outside event processing also
        /// read; _tokenmap is locked on itself instead.
        /// </summary>
        private readonly object _syncroot = new object();
        /// <summary>
        /// Maps each handle's token to the handle for Release(string) and QueryActive;
        /// Dictionary.Add throws if the same token is added twice.
        /// </summary>
        private readonly Dictionary<string, LockHandle> _tokenmap;
        /// <summary>
        /// Handles currently holding the lock: either one exclusive handle or any number of shared
        /// ones.
        /// </summary>
        private readonly HashSet<LockHandle> _active;
        /// <summary>
        /// Handles not yet granted, in arrival order.
        /// </summary>
        private readonly LockWaiterQueue _waiters;
        /// <summary>
        /// Handles granted while escalation is pending; they are signalled together when escalation
        /// finishes, or cancelled on an escalation error. Only event handlers touch it, so it has
        /// no lock.
        /// </summary>
        private readonly Queue<LockHandle> _escalating;

        /// <summary>
        /// Path, segment array and token prefix are fixed here. The entry starts in the base
        /// Initial state and moves to Idle with its first enqueued handle; every later change runs
        /// through the handlers registered below.
        /// </summary>
        public LockEntry(LockManager manager, IEnumerable<string> path)
        {
            this.Manager = manager ?? throw new ArgumentNullException(nameof(manager));
            this.Segments = path.ToArray();
            this.Path = this.Segments.ToPath();
            // Derived from a SHA-256 hash of the path; LockHandle appends it after its reversed
            // timestamp to form each handle token.
            this.TokenPrefix = this.Path.ToSHA256().To20String();

            _waiters = new LockWaiterQueue();
            _active = new HashSet<LockHandle>();
            _tokenmap = new Dictionary<string, LockHandle>();
            _escalating = new Queue<LockHandle>();

            this.AddHandler<EnqueueHandleEvent>(ProcessEnqueueHandle);
            this.AddHandler<GrantLockEvent>(ProcessGrantLock);
            this.AddHandler<EscalationCompletedEvent>(ProcessEscalationCompleted);
            this.AddHandler<EscalationNotPossibleEvent>(ProcessEscalationNotPossible);
            this.AddHandler<DeescalationCompletedEvent>(ProcessDeescalationCompleted);
            this.AddHandler<ReleaseLockEvent>(ProcessReleaseLock);
            this.AddHandler<ErrorEvent>(ProcessError);
        }

        internal LockManager Manager { get; }
        internal string TokenPrefix { get; }
        internal string[] Segments { get; }
        public string Path { get; }

        public override string ToString() => this.GetType().Name;

        /// <summary>
        /// Event tracing, lock tracing and DLM tracing each follow their own trace flag, and DLM
        /// tracing is also on whenever verbose tracing is.
        /// </summary>
        protected override bool ShowEvents =>
            ClassTrace.IsTraceEnabled(typeof(DORLERIALockEventsTraceFlag));

        private bool ShowLocks =>
            ClassTrace.IsTraceEnabled(typeof(DORLERIALockEntryTraceFlag));

        private bool Verbose =>
            ClassTrace.IsTraceEnabled(typeof(DORLERIALockVerboseTraceFlag));

        private bool ShowDLM =>
            this.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIALockDLMTraceFlag));

        private void TraceLock(string prefix, LockHandle next)
        {
            if (this.ShowLocks)
            {
                // Exclusive grants and releases log at SemiDebug, shared ones at Debug.
                Log.Create(next.IsExclusive ? LogSeverity.SemiDebug : LogSeverity.Debug)
                    .WithHeader($"M4325-02: LOCK {prefix} <{next.Token}> {Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ({(next.IsExclusive ? "exclusive" : "shared")}).")
                    .Submit();
            }
        }

        /// <summary>
        /// Throws ApplicationException, with a generic message when none is given, when an internal
        /// condition does not hold.
        /// </summary>
        private void Check(bool condition, string message = null)
        {
            if (!(condition))
            {
                throw new ApplicationException(message ?? "M4612-13: lock entry check error.");
            }
        }

        //
        // A R C H I T E C T U R E   E N G   R E G I O N  - - - - - - - - - - - - - - - - - - - - 
        //
        #region ARCH

        private abstract class AcceptWaiter : StatefulObject.StateBase
        {
            /// <summary>
            /// Base of the states that accept new waiters: Idle, Acquired, Escalating and
            /// Deescalating. Failed is not one of them, so an enqueue after failure is reported as
            /// unhandled.
            /// </summary>
            protected AcceptWaiter()
            {
            }
        }

        /// <summary>
        /// No handle is active; entering this state disposes the gathered DLM handles and flushes
        /// the waiters.
        /// </summary>
        private class Idle : AcceptWaiter
        {
            public Idle()
            {
            }
        }

        private class Acquired : AcceptWaiter
        {
            /// <summary>
            /// Mode of the first handle granted from Idle, which opened this acquired period.
            /// </summary>
            public bool Exclusive { get; }
            /// <summary>
            /// Set once escalation succeeds in this period, or left null when it was not possible;
            /// a non-null value sends the last release to Deescalating instead of Idle.
            /// </summary>
            public EscalationCompletedEvent Deescalate { get; set; }
            public Acquired(bool exclusive)
            {
                this.Exclusive = exclusive;
            }

            public override string ToString() => base.ToString() + "(" + (this.Exclusive ? "X" : "S") + ")";
        }

        private class Escalating : AcceptWaiter
        {
            /// <summary>
            /// The Acquired object to restore when escalation ends, keeping its active period and
            /// Deescalate value.
            /// </summary>
            public Acquired Previous { get; }
            public Escalating(Acquired previous)
            {
                this.Previous = previous;
            }
        }

        private class Deescalating : AcceptWaiter
        {
            /// <summary>
            /// Escalation whose replication is pushed and whose DLM handle is released on leaving
            /// this state.
            /// </summary>
            public EscalationCompletedEvent Escalator { get; }
            public Deescalating(EscalationCompletedEvent e)
            {
                this.Escalator = e;
            }
        }

        /// <summary>
        /// Terminal state: no waiters are accepted and further errors are ignored.
        /// </summary>
        private class Failed : StatefulObject.StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error)
            {
                this.Error = error;
            }
        }

        private abstract class HandleEvent : StatefulObject.EventBase
        {
            public LockHandle Handle { get; }
            public HandleEvent(LockHandle handle)
            {
                this.Handle = handle;
            }
        }

        private class EnqueueHandleEvent : HandleEvent
        {
            public EnqueueHandleEvent(LockHandle handle) : base(handle)
            {
            }
        }

        private class GrantLockEvent : HandleEvent
        {
            public GrantLockEvent(LockHandle handle) : base(handle)
            {
            }
        }

        /// <summary>
        /// Result of a successful escalation: the replication that was pulled, the master it was
        /// pulled from, and the DLM handle still held.
        /// </summary>
        private class EscalationCompletedEvent : StatefulObject.EventBase
        {
            public IFileSystemReplication Replication { get; }
            public IRepositoryLocator Repository { get; }
            public IDistributedLockHandle DlmHandle { get; }

            public EscalationCompletedEvent(
                IFileSystemReplication replication, IRepositoryLocator rmaster, IDistributedLockHandle lhandle)
            {
                this.Replication = replication;
                this.Repository = rmaster;
                this.DlmHandle = lhandle;
            }
        }

        private class EscalationNotPossibleEvent : StatefulObject.EventBase
        {
            public EscalationNotPossibleEvent()
            {
            }
        }

        private class DeescalationCompletedEvent : StatefulObject.EventBase
        {
            public DeescalationCompletedEvent()
            {
            }
        }

        private class ReleaseLockEvent : HandleEvent
        {
            public ReleaseLockEvent(LockHandle handle) : base(handle)
            {
            }
        }

        private class ErrorEvent : StatefulObject.EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
        }

        /// <summary>
        /// Starts the work that belongs to the new state. Idle detaches the lock waste and grants
        /// waiters; Escalating and Deescalating start async work that ends by queuing another
        /// event.
        /// </summary>
        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Idle)
            {
                var disposal = this.DetachLockWaste();
                if (disposal != null)
                {
                    // queue this to happen after we are done processing, including
                    // additional event processing
                    DeferredCompletionWorker
                        .Instance
                        .QueueWork(() => disposal.Dispose());
                }

                // Grants waiters that were queued behind the previous holders.
                this.FlushQueue();
            }
            else if (this.State is Escalating)
            {
                this.EscalateLock();
            }
            else if (this.State is Deescalating deescalating)
            {
                this.DeescalateLock(deescalating.Escalator);
            }
        }

        private void ProcessEnqueueHandle(EnqueueHandleEvent e)
        {
            // The first enqueue leaves Initial; entering Idle flushes a still-empty queue, so the
            // flush below is what grants the new handle.
            if (this.State is Initial)
            {
                this.SetState(new Idle());
            }

            if (this.State is AcceptWaiter)
            {
                // add to token map and end of wait queue
                lock (_tokenmap)
                {
                    _tokenmap.Add(e.Handle.Token, e.Handle);
                }

                lock (_syncroot)
                {
                    _waiters.Add(e.Handle);
                }

                // for non-exclusive handle... trigger the queue flush iff we are
                // not in the exclusive lock phase
                if ((this.State is Idle)
                    || ((this.State is Acquired acquiredA)
                        && !acquiredA.Exclusive
                        && !e.Handle.IsExclusive))
                {
                    // Example: in Acquired(S), a new shared handle triggers a flush, but if an
                    // exclusive waiter is at the head the flush stops there and the new handle
                    // waits behind it.
                    this.FlushQueue();
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Handles at or below the Master domain are signalled at once; higher domains need the
        /// acquired period to escalate first. Any failure, including a grant in a state that cannot
        /// escalate, cancels the handle instead.
        /// </summary>
        private void ProcessGrantLock(GrantLockEvent e)
        {
            var handle = e.Handle;
            try
            {
                if (LockDomain.Master < handle.Domain)
                {
                    if (this.State is Acquired done && done.Deescalate != null)
                    {
                        // already escalated in this acquired period
                        this.SignalHandle(handle, true);
                    }
                    else if (this.State is Acquired acquired)
                    {
                        // enqueue the handle - to be signaled on escalation completed
                        _escalating.Enqueue(handle);

                        // not active until domain is upgraded completely
                        this.SetState(new Escalating(acquired));
                    }
                    else if (this.State is Escalating)
                    {
                        // enqueue the handle - to be signaled on escalation completed
                        _escalating.Enqueue(handle);

                        // already escalating... wait for it to finish
                    }
                    else
                    {
                        throw new InvalidOperationException($"E4613-11: cannot escalate in state [{this.State}].");
                    }
                }
                else
                {
                    this.SignalHandle(e.Handle, true);
                }
            }
            catch (Exception xfail)
            {
                this.Warning(true, $"W4683-09: lock grant failed: {xfail.Message}", xfail);
                this.SignalHandle(e.Handle, false);
            }
        }

        /// <summary>
        /// Resumes the saved Acquired state and signals every handle waiting on escalation; in any
        /// other state the event is only reported.
        /// </summary>
        private void ProcessEscalationCompleted(EscalationCompletedEvent e)
        {
            if (this.State is Escalating escalating)
            {
                this.EscalationComplete(escalating.Previous, e);
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Resumes without escalation: Deescalate stays null, so the last release goes straight to
        /// Idle, and a later high-domain grant in the same period tries to escalate again.
        /// </summary>
        private void ProcessEscalationNotPossible(EscalationNotPossibleEvent e)
        {
            if (this.State is Escalating escalating)
            {
                this.EscalationComplete(escalating.Previous, null);
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// The push and DLM release have finished or failed and been logged; Idle then grants
        /// waiters.
        /// </summary>
        private void ProcessDeescalationCompleted(DeescalationCompletedEvent e)
        {
            if (this.State is Deescalating)
            {
                this.SetState(new Idle());
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// While escalating, only a handle not queued for escalation can be released. A queued one,
        /// and any release in Idle, Deescalating or Failed, goes to ReportUnhandledEvent.
        /// </summary>
        private void ProcessReleaseLock(ReleaseLockEvent e)
        {
            if (this.State is Acquired acquired)
            {
                this.ReleaseOne(acquired, e.Handle);
            }
            else if (this.State is Escalating escalating && !_escalating.Contains(e.Handle))
            {
                this.ReleaseOne(escalating.Previous, e.Handle);
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // Errors are reported until the entry has Failed. An escalation error cancels the
            // handles waiting on it and resumes Acquired; any other error moves the entry to
            // Failed, after which it ignores further errors and accepts no new waiters.
            if (!(this.State is Failed))
            {
                this.Warning(true,
                    $"E5127-01: ### FATAL ### lock entry error in state [{this.State}]:",
                    e.Error);

                if (this.State is Escalating escalating)
                {
                    // The state is restored before the loop, so ReleaseOne acts on the Acquired
                    // object; its Deescalate stays null.
                    this.SetState(escalating.Previous);
                    while (0 < _escalating.Count)
                    {
                        var handle = _escalating.Dequeue();
                        this.SignalHandle(handle, false);
                        // Each cancelled handle leaves the active set, and the last one out moves
                        // the entry to Idle.
                        this.ReleaseOne(escalating.Previous, handle);
                    }
                }
                else
                {
                    this.SetState(new Failed(e.Error));
                }
            }
        }

        #endregion

        //
        // I N T E R F A C E   I M P L E M E N T A T I O N 
        //
        public IEnumerable<ILockHandle> GetAllHandles()
        {
            lock (_syncroot)
            {
                // Snapshot of waiting handles in queue order followed by active ones, copied under
                // the lock so callers can enumerate it freely.
                return _waiters.Concat(_active).ToList();
            }
        }

        public ILockWaiter GetWaiter(LockParameters parameters)
        {
            // The handle starts in Initial state and is queued through the event queue; the caller
            // then awaits it through the waiter's GetHandle.
            var handle = new LockHandle(this, parameters);
            this.QueueEvent(new EnqueueHandleEvent(handle));

            return new LockWaiter(handle);
        }

        public IEnumerable<ILockHandle> QueryActive(string token = null)
        {
            // With no token, returns a copy of the active set. With a token, returns that handle
            // only if it is both known and active; a waiting or unknown token yields an empty
            // array.
            lock (_syncroot)
            {
                if (token == null)
                {
                    return _active.ToArray() as IEnumerable<ILockHandle>;
                }
                else
                {
                    if (_tokenmap.TryGetValue(token, out var handle) && _active.Contains(handle))
                    {
                        return new[] { handle as ILockHandle };
                    }
                    else
                    {
                        return new ILockHandle[0];
                    }
                }
            }
        }

        public void OnTick()
        {
            List<LockHandle> unfunctional;
            lock (_syncroot)
            {
                // Waiters not acquired within LockHandle.AcquisitionTimeout (5 s from creation)
                // and active handles past their expiration (creation time plus the parameter
                // timeout, 30 s by default) are collected under the lock and released outside it.
                unfunctional = _waiters.Where(e => e.IsWaitTimeout).Concat(_active.Where(e => e.IsExpired)).ToList();
            }

            if (unfunctional.Any())
            {
                foreach (var expired in unfunctional)
                {
                    this.Release(expired);
                }
            }
        }

        public void Release(ILockHandle argument)
        {
            // Accepts only LockHandle instances; the release itself runs later, in
            // ProcessReleaseLock.
            if (!(argument is LockHandle handle))
            {
                throw new ArgumentException("E4613-07: bad handle.");
            }

            this.QueueEvent(new ReleaseLockEvent(handle));
        }

        public void Release(string token)
        {
            LockHandle handle = null;
            lock (_tokenmap)
            {
                // A token not in the map only produces a warning below.
                _tokenmap.TryGetValue(token, out handle);
            }

            if (handle != null)
            {
                this.Release(handle);
            }
            else
            {
                this.Warning(true, "W4613-06: invalid handle specified to release.");
            }
        }

        private bool RemoveActive(LockHandle handle)
        {
            lock (_syncroot)
            {
                return _active.Remove(handle);
            }
        }

        /// <summary>
        /// For an active handle, removes it and ends the acquired period when none remain. A handle
        /// not yet active is withdrawn from the waiter queue and cancelled instead. During
        /// escalation, acquired is the saved Previous state, whose Deescalate decides the next
        /// state.
        /// </summary>
        private void ReleaseOne(Acquired acquired, LockHandle handle)
        {
            if (this.RemoveActive(handle))
            {
                // Clearing the flag is enough: either this was the only, exclusive handle or every
                // active handle was shared.
                _isexclusive = false;
                this.Manager.ReportLock(handle, false);
                this.TraceLock("-----", handle);

                // last one out cleans up
                if (_active.Count == 0)
                {
                    var deescalate = acquired.Deescalate;
                    if (deescalate != null)
                    {
                        this.SetState(new Deescalating(deescalate));
                    }
                    else
                    {
                        this.SetState(new Idle());
                    }
                }
            }
            else
            {
                // failed to remove active, potentially not fulfilled yet
                lock (_syncroot)
                {
                    _waiters.Remove(handle);
                }

                this.SignalHandle(handle, false);
            }
        }

        //
        // Manage escalation
        //
        private bool _isexclusive;
        private DisposalContext _lockwaste;
        private ReplContext _replctx;

        /// <summary>
        /// Runs as async void from OnEnterState, so every exception is caught and turned into an
        /// ErrorEvent, and results return only as queued events. Escalation needs a replicating
        /// file system and a master repository; without them it reports EscalationNotPossible.
        /// </summary>
        private async void EscalateLock()
        {
            this.Check(_replctx == null);

            try
            {
                var colentry = this.Manager.Collections.OpenCollection(this.Segments, true);
                if (colentry != null
                    && colentry.FS is IFileSystemReplication replication
                    && colentry.MasterRepository is IRepositoryLocator rmaster)
                {
                    rmaster.GetRepositoryService(out IDistributedLockingService dlm, colentry.Security);

                    // compute the anchor
                    var relpath = this.Segments.Skip(colentry.PresentationPath.Length);
                    // Segments past the collection's presentation path form the relative path:
                    // with segments a, b, c, d and a presentation path of length 2, relpath is c,
                    // d.
                    var anchor = this.ComputeDlmAnchor(colentry, relpath);

                    // request (wait) lock
                    var lhandle = dlm.OpenHandle(anchor, _isexclusive);
                    Trace(ShowDLM, "M4612-11: acquiring DLM lock ...");
                    // Waits for the distributed lock, opened exclusive or shared to match the
                    // current active set; once held, it joins the lock waste, which is disposed
                    // when the entry next enters Idle.
                    await lhandle.Acquire();
                    this.AddLockWaste(lhandle);

                    // pull
                    Trace(ShowDLM, "M4613-03: pull master replication ...");
                    // Pulls master state into the local replication while the distributed lock is
                    // held.
                    await replication.PullAsync(rmaster);

                    // done
                    this.QueueEvent(new EscalationCompletedEvent(replication, rmaster, lhandle));
                }
                else
                {
                    this.Warning(true, "W5126-07: lock escalation not possible, continue.");
                    this.QueueEvent(new EscalationNotPossibleEvent());
                }
            }
            catch (Exception fail)
            {
                fail = fail.PruneToSignificant();
                this.Warning(true, $"W4612-12: lock escalation failed: {fail.Message}", fail);
                this.QueueEvent(new ErrorEvent(fail));
            }
            finally
            {
            }
        }

        /// <summary>
        /// e is null when escalation was not possible, and the Check allows one escalation per
        /// acquired period. Setting the same Acquired object back as state keeps its active set and
        /// signals each queued handle.
        /// </summary>
        private void EscalationComplete(Acquired acquired, EscalationCompletedEvent e)
        {
            this.Check(acquired.Deescalate == null);

            acquired.Deescalate = e;
            this.SetState(acquired);

            while (0 < _escalating.Count)
            {
                this.SignalHandle(_escalating.Dequeue(), true);
            }
        }

        /// <summary>
        /// Async void like EscalateLock. Failures are logged, and DeescalationCompletedEvent is
        /// queued either way, so a failed push does not leave the entry stuck in Deescalating.
        /// </summary>
        private async void DeescalateLock(EscalationCompletedEvent e)
        {
            try
            {
                // push
                Trace(ShowDLM, "M4613-12: push master replication ...");
                // Local changes go back to the master before the distributed lock is given up.
                await e.Replication.PushAsync(e.Repository);

                // invalidate token
                Trace(ShowDLM, "M4613-12: release DLM handle ...");
                e.DlmHandle.Dispose();
            }
            catch (Exception fail)
            {
                fail = fail.PruneToSignificant();
                this.Warning(true, $"E5127-04: descalate error [{fail.GetType().Name}]:", fail);
            }

            this.QueueEvent(new DeescalationCompletedEvent());
        }

        //
        // Move all waiting entries in the queue that can be unlocked. If active queue is empty, then we continue
        // only until the first use of a non-shared lock. This allows us to aggregate lock processing when multiple
        // entries have non-shared lock requests (often due to previous process failure).
        //
        private void FlushQueue()
        {
            // Must run while the entry is processing an event, because it changes state and queues
            // grant events.
            this.Check(this.IsProcessing);

            while (true)
            {
                bool trigger = false;
                LockHandle next;

                // try to grab our lock and add to the active set
                lock (_syncroot)
                {
                    // Example: waiters S1, S2, X, S3 with nothing active grant S1 and S2, then
                    // stop at X because two handles are active; S3 waits behind X even though it
                    // is shared.
                    next = _waiters.FirstOrDefault();
                    if (next == null)
                    {
                        return; // nothing left
                    }

                    if (next.IsExclusive)
                    {
                        // exclusive lock - ready when handle count is zero
                        if (_active.Count == 0)
                        {
                            trigger = true;
                        }
                    }
                    else
                    {
                        // non-exclusive lock - ready when no exclusive is running
                        if (!_isexclusive)
                        {
                            trigger = true;
                        }
                    }
                }

                if (trigger)
                {
                    lock (_syncroot)
                    {
                        _waiters.RemoveHead();
                        _active.Add(next);
                        // An exclusive head is granted only into an empty set and then blocks all
                        // later grants, so the flag here describes the whole active set.
                        _isexclusive = next.IsExclusive;
                    }

                    // transition to accepting state
                    if (this.State is Idle)
                    {
                        // Only the first grant from Idle fixes the Acquired mode; later shared
                        // grants join the existing state.
                        this.SetState(new Acquired(next.IsExclusive));
                    }

                    // And process the event
                    this.TraceLock("+++++", next);
                    this.Manager.ReportLock(next, true);
                    // The handle is signalled in ProcessGrantLock, which may first escalate.
                    this.QueueEvent(new GrantLockEvent(next));
                }
                else
                {
                    // cannot activate the next
                    break;
                }
            }
        }

        /// <summary>
        /// Collects DLM handles into a DisposalContext created on first use.
        /// </summary>
        private void AddLockWaste(IDistributedLockHandle lhandle)
        {
            lock (_syncroot)
            {
                // disposal context holds the lock - it is signaled to dispose of holdings
                _lockwaste = _lockwaste ?? new DisposalContext(true);
                _lockwaste.AddDisposal(lhandle);
            }
        }

        private DisposalContext DetachLockWaste()
        {
            // Hands the gathered context over and clears the field, so the next escalation starts
            // a new one; returns null when nothing was gathered.
            var disposal = _lockwaste;
            _lockwaste = null;

            return disposal;
        }

        private byte[] ComputeDlmAnchor(ICollectionManagerEntry colentry, IEnumerable<string> relpath)
        {
            // The DLM lock is keyed by the SHA-256 bytes of a string built from the collection URI
            // and the relative path.
            var uri = colentry.CollectionURI + "/" + relpath;
            return uri.ToSHA256();
        }

        private class ReplContext
        {
            public IFileSystemReplication Replication { get; }
            public IRepositoryLocator Repository { get; }

            public ReplContext(IFileSystemReplication replication, IRepositoryLocator rmaster)
            {
                this.Replication = replication;
                this.Repository = rmaster;
            }
        }

        private async Task PushAfter()
        {
            this.Check(_replctx != null);
            try
            {
                await _replctx.Replication.PushAsync(_replctx.Repository);
            }
            catch (Exception fail)
            {
                this.Warning(true, "W4613-05: DLM push problem: " + fail.Message, fail);
            }
            finally
            {
                _replctx = null;
            }
        }

        private void SignalHandle(LockHandle handle, bool active)
        {
            // LockHandle.Signal acts only on a handle that is still Initial or Waiting: true
            // completes its task and false cancels it.
            handle.Signal(active);
        }
    }
}
