/*
 * Replicates one collection between its local database namespace and a repository, as a state
 * machine driven by queued events that run through the handlers registered in the constructor. The
 * public methods each queue an event and return its task. Bind, pull, push and status requests
 * start at once when Ready by entering Working, and are held in a pending queue during Setup or
 * Working. Each action ends by queueing a CompleteEvent, which moves to the Working state's
 * NextState and completes the caller's task. Entering Ready then serves, in order, a deferred
 * close, the next pending action or a pending repository notification. A close runs a final push
 * before Closed, and a disposing close continues to Final.
 */
using DORLERIA.Changes;
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Replication.Abstract;
using DORLERIA.Replication.Data;
using DORLERIA.Replication.IO;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Serialization;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;

using Common;
using Common.Data;
using Common.Statistics;
using Common.Stateful;

using Security;
using Security.Context;

using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Database;
using System.IO;

namespace DORLERIA.Replication
{
    /// <summary>
    /// Also serves as the IReplicatorContext handed to the bind, pull and push tasks, which take
    /// its protection keys and settings from here.
    /// </summary>
    public class DORLERIACollectionReplicator : StatefulObject, IReplicator, IReplicatorContext
    {
        #region Construction and Properties

        /// <summary>
        /// SHA-256 of CollectionURI, hashed on first read; it keys the notification listener and
        /// appears in traces.
        /// </summary>
        private readonly Lazy<byte[]> _collectionkey;
        /// <summary>
        /// Action events received during Setup or Working; one is started each time Ready is
        /// entered, and all left are failed on Failed or Final.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _pendingactions;
        /// <summary>
        /// Protection keys by KeyIdentifier; every access locks this dictionary because the context
        /// methods can be called from tasks outside the event handlers.
        /// </summary>
        private readonly Dictionary<string, ICollectionProtectionKey> _pkmap;
        /// <summary>
        /// CloseEvents held until the replicator reaches Closed; they are requeued if Ready or
        /// Failed is reached first.
        /// </summary>
        private readonly WaitableEventQueue<CloseEvent> _closewaiters;
        /// <summary>
        /// Guards _lastrnotify and _notifypending in OnRepositoryNotification, which runs on the
        /// notification service's callback.
        /// </summary>
        private readonly object _syncroot = new object();
        private IPublicationManifest _publicationmanifest;
        private INotificationService _notify;
        /// <summary>
        /// Key with the latest PublicationTime; LookupCPK returns it when asked for no particular
        /// identifier.
        /// </summary>
        private ICollectionProtectionKey _newestcpk;
        private DateTime _lastrnotify;
        /// <summary>
        /// Set by the first notification of a burst and cleared by ApplyNotification, so a burst
        /// becomes one NotifyEvent and one pull.
        /// </summary>
        private bool _notifypending;
        /// <summary>
        /// Only ever set to true in this class, by ProcessManifest.
        /// </summary>
        private bool _ispublic;

        public bool AllowCreate { get; set; }
        public string CollectionURI { get => IO.URI; }
        public byte[] CollectionKey { get => _collectionkey.Value; }
        public ICollectionSecurity COLSEC { get; private set; }
        internal int ID { get; }
        public INamespaceWithDatabase IO { get; }
        public bool IsPublic { get => _ispublic; }
        protected IPublicationManifest Manifest { get => _publicationmanifest; }
        protected CollectionReplicationParameters Parameters { get; }
        public CollectionPublisherStatus PublisherStatus { get; private set; }
        public IRepositoryLocator Repository { get => Parameters.Repository; }
        public ISecurityContext Security { get => Parameters.Security; }
        /// <summary>
        /// A new serializer is built on each access.
        /// </summary>
        protected ReplicationDataSerializer Serializer { get => new ReplicationDataSerializer(); }
        public IServiceProvider WSBUS { get => Parameters.WSBUS; }
        public bool UseAggregation { get => Parameters.UseAggregation; }
        /// <summary>
        /// Set once a close is accepted; makes the next entry into Ready or Failed requeue the held
        /// CloseEvents.
        /// </summary>
        internal bool WasCloseRequested { get; private set; }
        /// <summary>
        /// Set on entering Closed with ShouldDispose, so a second Dispose call does not queue
        /// another close.
        /// </summary>
        internal bool WasDisposed { get; private set; }
        /// <summary>
        /// Set when the push started by a close completes.
        /// </summary>
        internal bool WasFinalPushPerformed { get; private set; }

        public DORLERIACollectionReplicator(INamespaceWithDatabase io, CollectionReplicationParameters p)
        {
            // Per-instance number used only by ToString here.
            ID = ObjectIDFactory.Allocate();

            IO = io ?? throw new ArgumentNullException(nameof(io));
            Parameters = p ?? throw new ArgumentNullException(nameof(p));

            _collectionkey = new Lazy<byte[]>(() => CollectionURI.ToSHA256());
            _pkmap = new Dictionary<string, ICollectionProtectionKey>();
            _pendingactions = new WaitableEventQueue<WaitableEvent>();
            _closewaiters = new WaitableEventQueue<CloseEvent>();

            // Register message handlers:
            AddHandler<SetupEvent>(ProcessAction);
            AddHandler<PullEvent>(ProcessAction);
            AddHandler<PushEvent>(ProcessAction);
            AddHandler<BindEvent>(ProcessAction);
            // Both setup and every action report their end through CompleteEvent.
            AddHandler<CompleteEvent>(ProcessComplete);
            AddHandler<ScheduleEvent>(ProcessSchedule);
            AddHandler<ManifestEvent>(ProcessManifest);
            AddHandler<NotifyEvent>(ProcessNotify);
            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<DisposedEvent>(ProcessDisposed);
        }

        public override string ToString() => $"DORLERIAReplicator({ID})";

        /// <summary>
        /// Each trace switch is read from ClassTrace on every access, so tracing can change while
        /// the replicator runs.
        /// </summary>
        protected virtual bool Verbose { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicationVerboseTraceFlag)); }
        protected override bool ShowEvents { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorEventsTraceFlag)); }
        protected virtual bool ShowManifest { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorManifestTraceFlag)); }
        protected virtual bool ShowAggregation { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorAggregationTraceFlag)); }
        protected virtual bool ShowActions { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorActionTraceFlag)); }
        protected virtual bool ShowChangeSets { get => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicatorChangeSetTraceFlag)); }
        /// <summary>
        /// Warnings are shown only when verbose tracing is on.
        /// </summary>
        protected virtual bool ShowWarnings { get => Verbose; }

        /// <summary>
        /// Throws ApplicationException, with a default message when none is given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (condition == false) throw new ApplicationException(message ?? "M4270-15: replicator check error.");
        }

        #endregion

        #region State Transition

        /// <summary>
        /// Runs after the base class records the new state; each state type triggers its own entry
        /// work.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            switch (snew)
            {
                case Setup _: OnEnterSetup(); break;
                case Ready _: OnEnterReady(); break;
                // Entering Working is what starts the trigger action; its end arrives later as a
                // CompleteEvent.
                case Working c: ActionStart(c.Trigger); break;
                case Failed f: OnEnterFailed(f); break;
                case Closed c:
                    // The listener goes with the close, so the notification service no longer
                    // holds (and notifies) a closed replicator once the collection mounts again.
                    try { _notify?.UnRegisterListener(CollectionKey, OnRepositoryNotification); }
                    catch (Exception x) { Warning(true, $"W4554-05: replicator notification removal failed: {x.Message}", x); }
                    // Finishes every held CloseEvent, so Close() and Dispose() callers return.
                    _closewaiters.Complete();
                    // Only a close from Dispose sets ShouldDispose; the DisposedEvent then moves
                    // Closed to Final.
                    if (c.ShouldDispose)
                    {
                        WasDisposed = true;
                        QueueEvent(new DisposedEvent());
                    }
                    break;
                case Final _: OnEnterFinal(); break;
            }
        }

        /// <summary>
        /// Priority on each return to Ready: a waiting close, then a pending action, then a
        /// notification. Example: a close and two pulls queued during Working resolve to the close,
        /// and the two pulls are failed later on Final.
        /// </summary>
        private void OnEnterReady()
        {
            if (WasCloseRequested)
            {
                // The requeued CloseEvent reaches ProcessClose in Ready, which starts the final
                // push with Closed as the next state.
                _closewaiters.Requeue(e => QueueEvent(e));
            }
            else if (0 < _pendingactions.Count)
            {
                // The next action is started by ProcessSchedule, a later event, not inside this
                // state entry.
                QueueEvent(new ScheduleEvent());
            }
            else
            {
                // A notification swallowed during Working left _notifypending set, so it becomes a
                // pull here.
                ApplyNotification();
            }
        }

        private void OnEnterFailed(Failed failed)
        {
            // The substitute error only supplies a type name for the warning when Failed carries
            // none.
            var error = failed.Error ?? new ApplicationException($"E4805-02: unspecified error.");
            Warning(ShowWarnings, $"W4805-01: DORLERIA replicator {CollectionURI.Quote()} failed [{error.GetType().Name}]:", failed.Error);
            // Fails every queued action so its caller's task ends.
            _pendingactions.Complete(failed.Error);
            // A close that waited for Ready goes back through ProcessClose, which now closes.
            if (WasCloseRequested)
            {
                _closewaiters.Requeue(e => QueueEvent(e));
            }
        }

        private void OnEnterFinal()
        {
            // Fails any actions still queued when the replicator terminates.
            _pendingactions.Complete(new ApplicationException($"E4372-10: DORLERIA replicator terminated."));
        }

        /// <summary>
        /// Does nothing outside Ready, for example when a new action has already moved the
        /// replicator to Working.
        /// </summary>
        private void ProcessSchedule(ScheduleEvent e)
        {
            if (State is Ready r)
            {
                if (0 < _pendingactions.Count)
                {
                    // Ready is kept as NextState, so the completion returns to Ready and schedules
                    // the next one. Example: three pulls queued during Setup run one after another
                    // through three Ready entries.
                    SetState(new Working(r, (IActionEvent)_pendingactions.Dequeue()));
                }
                else
                {
                    // no action to schedule ...
                }
            }
        }

        protected enum ActionCode { Status, Bind, Push, Pull }

        /// <summary>
        /// Lets Working and the pending queue hold action events of differing result types.
        /// </summary>
        private interface IActionEvent { ActionCode Action { get; } void Complete(Exception error); }

        /// <summary>
        /// Caller-awaitable event whose task result is of type R; Action is used for traces and to
        /// recognise the closing push.
        /// </summary>
        private abstract class ActionEvent<R> : WaitableEventTask<R>, IActionEvent
        {
            public ActionCode Action { get; }

            public ActionEvent(ActionCode code)
            {
                Action = code;
            }

            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// Starts the action when Ready, queues it during Setup or Working, and fails it in any
        /// other state.
        /// </summary>
        private void ProcessAction<R>(ActionEvent<R> e)
        {
            bool queued = false; Exception error = null;

            try
            {
                // The first action on a new replicator starts setup (the bind task), then is
                // queued by the Setup branch below.
                if (State is Initial) SetState(new Setup()); // perform bootstrap setup

                if (State is Ready r)
                {
                    SetState(new Working(r, e));
                    // Working now owns the event; it is completed from ProcessComplete.
                    queued = true;
                }
                else if (State is Setup || State is Working)
                {
                    // queue the event until the replicator is ready.
                    queued = _pendingactions.Enqueue(e);
                }
                else throw new InvalidOperationException($"E4805-03: cannot [{e}] in state [{State}].");
            }
            catch (Exception x)
            {
                error = x;
            }
            finally
            {
                // Unqueued events complete here, with the thrown error if any, such as an action
                // requested in Closed.
                if (queued == false) e.Complete(error);
            }
        }

        /// <summary>
        /// Ends Setup as Ready or Failed, and ends Working by moving to its NextState.
        /// </summary>
        private void ProcessComplete(CompleteEvent e)
        {
            Exception error = e.Error;

            if (State is Setup)
            {
                if (error == null) SetState(new Ready());
                else SetState(new Failed(State, error));
            }
            else if (State is Working working)
            {
                Trace(ShowActions, $"M4297-01: DORLERIA replication {working.Trigger.Action.ToString().ToUpper()} completes ...");

                // Only the push started by a close has a Closed NextState; a push requested by a
                // caller during closing also sets this flag.
                if (WasCloseRequested && working.Trigger.Action == ActionCode.Push)
                {
                    Trace(Verbose, $"M5139-04: DORLERIA replicator PUSH completed closing procedure.");
                    WasFinalPushPerformed = true;
                }

                // The state moves before the caller's task completes, and the trigger is completed
                // on a thread-pool task rather than inside this handler.
                SetState(working.NextState);
                Task.Factory.StartNew(() => working.Trigger.Complete(error));
            }
            else ReportUnhandledEvent(e);
        }

        private void ProcessNotify(NotifyEvent e)
        {
            // In Working the event is dropped but _notifypending stays set, so OnEnterReady turns
            // it into a pull.
            if (State is Ready) ApplyNotification();
            else if (State is Working) return; // swallow the event
            else ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Stores the manifest and completes the SetManifest task; read permission for "public"
        /// turns IsPublic on.
        /// </summary>
        private void ProcessManifest(ManifestEvent e)
        {
            Trace(Verbose, "R4964-02: collection manifest changed:", e.Parameters.ToDebugString());
            _publicationmanifest = e.Parameters; 

            if (Manifest?.AccessControl?.IsPermissionGranted("public", PublicationPermission.read) == true)
            {
                if (_ispublic == false)
                {
                    // Logged only on the first manifest that grants public read.
                    Trace(true, LogSeverity.warning, "M4964-13: collection PUBLIC access enabled.");
                    _ispublic = true;
                }
            }

            e.Complete();
        }


        /// <summary>
        /// Ignores repeats after Closed; otherwise marks the close, holds the event, and closes
        /// now, after a final push, or after the current Setup or Working ends.
        /// </summary>
        private void ProcessClose(CloseEvent e)
        {
            bool queued = false;

            if (State is Closed || State is Final)
            {
                // its alread closed, just ignore 
            }
            else
            {
                WasCloseRequested = true;
                queued = _closewaiters.Enqueue(e);

                if (State is Ready)
                {
                    //
                    // The push action may need to attach any final previously unmatched streams.
                    //
                    SetState(new Working(new Closed(e.Dispose), new PushEvent()));
                }
                else if (State is Setup || State is Working)
                {
                    // NOTE: ... wait for the state to transition to ready first.
                }
                else
                {
                    // Initial or Failed never return to Ready, so close directly.
                    SetState(new Closed(e.Dispose));
                }
            }

            // An ignored close, or one Enqueue refused, completes at once.
            if (queued == false) e.Complete();
        }

        /// <summary>
        /// Moves Closed to Final; base disposal runs whatever the state.
        /// </summary>
        private void ProcessDisposed(DisposedEvent e)
        {
            if (State is Closed)
            {
                SetState(new Final());
            }
            else ReportUnhandledEvent(e);

            base.Dispose(true);
        }

        #endregion

        #region State Control Methods

        /// <summary>
        /// Each public call queues an event and hands back its task, so every action runs on the
        /// event queue in order.
        /// </summary>
        public Task<CollectionPublisherStatus> BindAsync() => QueueEvent(new BindEvent()).Task;
        public Task Close() => QueueEvent(new CloseEvent(false)).Task;

        public ReplicatorState GetReplicatorState()
        {
            // Working is reported as Ready to outside callers.
            if (State is Setup) return ReplicatorState.Setup;
            else if (State is Ready) return ReplicatorState.Ready;
            else if (State is Working) return ReplicatorState.Ready;
            else if (State is Failed) return ReplicatorState.Failed;
            else return ReplicatorState.Unavailable;
        }
        /// <summary>
        /// Blocks the caller until the queued push ends; Pull below does the same.
        /// </summary>
        public void Push() => PushAsync().Wait();
        public Task<ReplicationResult> PushAsync() => QueueEvent(new PushEvent()).Task;
        public void Pull() => PullAsync().Wait();
        public Task<ReplicationResult> PullAsync() => QueueEvent(new PullEvent()).Task;
        public Task<CollectionPublisherStatus> SetupAsync() => QueueEvent(new SetupEvent()).Task;

        public Task SetManifest(IPublicationManifest manifest)
        {
            return QueueEvent(new ManifestEvent(manifest)).Task;
        }

        #endregion

        #region Disposal Functions

        /// <summary>
        /// Queues a disposing close and waits for it; entering Closed then queues DisposedEvent,
        /// whose handler calls base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) // flawfinder: ignore
        {
            if (WasDisposed == false)
            {
                QueueEvent(new CloseEvent(true)).Wait();
            }
        }

        #endregion

        #region Interface IReplicatorContext

        /// <summary>
        /// True once any key set has been registered.
        /// </summary>
        bool IReplicatorContext.IsCPKAvailable { get { lock (_pkmap) return 0 < _pkmap.Count; } }

        /// <summary>
        /// A key with an existing identifier replaces the old entry; the newest is recomputed over
        /// all keys. Example: keys A at t1 and B at t2 later than t1, then C at t0 earlier than
        /// both, leaves B newest.
        /// </summary>
        void IReplicatorContext.RegisterCPK(CollectionProtectionKeySet keyset)
        {
            lock (_pkmap)
            {
                foreach (var cpk in keyset.CPKs)
                {
                    Trace(Verbose, $"M4707-18: CPK ({DigestFormatter.To20String(cpk.KeyIdentifier)}) registered.");
                    _pkmap[cpk.KeyIdentifier] = cpk;
                }
                _newestcpk = _pkmap.Values.OrderByDescending(e => e.PublicationTime).FirstOrDefault();
            }
        }

        /// <summary>
        /// A null identifier returns the newest key; an unknown identifier returns null.
        /// </summary>
        ICollectionProtectionKey IReplicatorContext.LookupCPK(string keyid)
        {
            ICollectionProtectionKey key = null;

            lock (_pkmap)
            {
                if (keyid == null) key = _newestcpk;
                else _pkmap.TryGetValue(keyid, out key);
            }
            return key;
        }

        #endregion

        #region Setup/Bind Action

        /// <summary>
        /// Starts the bind task; OnSetupComplete ends Setup by queueing a CompleteEvent.
        /// </summary>
        private void OnEnterSetup()
        {
            Trace(Verbose, $"M4370-04: DORLERIA replication BIND collection {CollectionKey.To20String()} --> {Repository.Location} ...",
                new
                {
                    URI = CollectionURI,
                    Alias = CollectionKey.ToBase32(),
                    Repository = Repository.Location,
                    AllowCreate
                }
                .ToDebugString());

            var task = new ReplicationBindTask(this).WithAllowCreate(AllowCreate).Start();
            task.ContinueWith(OnSetupComplete);
        }
        /// <summary>
        /// Takes the bind result into COLSEC, the database and PublisherStatus; any failure becomes
        /// the CompleteEvent's error, sending the replicator to Failed.
        /// </summary>
        private void OnSetupComplete(Task<ReplicationBindResult> task)
        {
            Exception error;

            try
            {
                if ((error = task.Exception) != null)
                {
                    error = error.PruneToSignificant();
                    Warning(ShowWarnings, $"W4371-03: DORLERIA replicator BIND failed: {error.Message}", error);
                }
                else
                {                
                    // The order matters: the manifest is stored in the namespace database before
                    // the publisher status is read back from it.
                    COLSEC = task.Result.COLSEC;
                    InstallManifest(task.Result.Manifest);
                    PublisherStatus = QueryPublisherStatus();

                    if (DORLERIAConfiguration.DisableNotificationsGlobally == false)
                    {
                        // Listener installation runs on its own task; setup completes without
                        // waiting, and its failures only give a warning.
                        Task.Factory.StartNew(InstallNotifications);
                    }

                    Trace(Verbose, $"M4370-04: DORLERIA replication BIND completed {CollectionKey.To20String()}:", PublisherStatus.ToDebugString());
                }
            }
            catch (Exception x)
            {
                error = x;
            }

            // Queued on success and failure alike; a null error moves Setup to Ready.
            QueueEvent(new CompleteEvent(error));
        }

        /// <summary>
        /// The service is kept in _notify before registering, so entering Closed can unregister the
        /// listener.
        /// </summary>
        private async void InstallNotifications()
        {
            try
            {
                Trace(Verbose, $"W4553-06: DORLERIA replicator install notification listener ...", new { Collection = CollectionKey, Repository = Repository.Location }.ToDebugString());
                INotificationService notify = _notify = await Repository.GetProperty<INotificationService>(Security);
                await notify.RegisterListener(CollectionKey, OnRepositoryNotification);
            }
            catch (Exception x)
            {
                Warning(true, $"W4554-04: replicator notification installation failed: {x.Message}", x);
            }
        }

        /// <summary>
        /// Serializes the bind manifest and stores it in the database with the collection URI and
        /// repository location.
        /// </summary>
        private void InstallManifest(CollectionManifestPublication manifest)
        {
            byte[] mb = Serializer.SerializeToArray(manifest);

            using (var db = new DbCommandContext(IO.GetConnection()))
            {
                DORLERIAReplicationDA.SetupReplication(db, CollectionURI, Repository.Location, mb);
            }

            Trace(ShowManifest, "M4270-17: DORLERIA replicator manifest installed:", manifest.ToDebugString());
        }

        /// <summary>
        /// Reads the first replication record and its first publication for this collection and
        /// repository; Check throws if either is missing, and State is replaced with the current
        /// replicator state.
        /// </summary>
        private CollectionPublisherStatus QueryPublisherStatus(DbCommandContext db)
        {
            var replication = DORLERIAReplicationDA.QueryReplicationStatus(db, CollectionURI, Repository.Location).FirstOrDefault();
            Check(replication != null, "E4271-08: DORLERIA replicator record was not found.");

            var publication = replication.Publications.FirstOrDefault();
            Check(publication != null, "E4271-09: DORLERIA replicator publication was not found.");

            publication.State = GetReplicatorState();
            return (publication);
        }

        private CollectionPublisherStatus QueryPublisherStatus()
        {
            using (var db = new DbCommandContext(IO.GetConnection()))
            {
                return QueryPublisherStatus(db);
            }
        }

        #endregion

        #region Pull/Push Reader Methods

        /// <summary>
        /// Reads one batch of pending streams (the 20 passed is its limit) and resolves each Source
        /// into a repository locator; PushWork calls this until it returns none.
        /// </summary>
        private StreamReplicationStatus[] PushReadPending()
        {
            StreamReplicationStatus[] sr;

            using (var db = new DbCommandContext(IO.GetConnection()))
            {
                sr = DORLERIAReplicationDA.Pull(db, CollectionURI, Repository.Location, UseAggregation, 20 /*limit*/).ToArray();
            }

            foreach (var s in sr)
            {
                s.Locator = LocatorFormatter.FromSourceString(s.Source, Repository);
            }

            return (sr);
        }

        private void ReportReplicationResult(ReplicationResult rr)
        {
            using (var db = new DbCommandContext(IO.GetConnection()))
            {
                DORLERIAReplicationDA.ReportResult(db, rr);
            }
        }

        /// <summary>
        /// Each caller sets one of the two times and leaves the other at its default.
        /// </summary>
        private void ReportPublisher(DateTime rtslast = default, DateTime atlast = default)
        {
            using (var db = new DbCommandContext(IO.GetConnection()))
            {
                DORLERIAReplicationDA.ReportReplicationStatus(db, CollectionURI, Repository.Location, rtssubmitted: rtslast, atapplied: atlast);
            }
        }

        #endregion

        #region Task Methods

        private byte[] ComputeCollectionKey() => CollectionURI.ToSHA256();

        /// <summary>
        /// Returns the status cached by the last setup or bind, without a database query.
        /// </summary>
        private void StatusInquire(SetupEvent e)
        {
            e.Result = PublisherStatus;
            ActionComplete(null);
        }

        /// <summary>
        /// Pulls in rounds, starting each from the status's LastReceivedAT, applying the
        /// publications and recording the last publication time; it stops only on a round with no
        /// publications.
        /// </summary>
        private async void PullWork()
        {
            Exception error = null;
            bool loop = true;

            var perfe = new PerformanceEvent("DORLERIA.Replicator.PULL");

            try
            {
                do
                {
                    CollectionPublisherStatus ps = QueryPublisherStatus();
                    ReplicationResult rr = await new ReplicationPullTask(this, ps.LastReceivedAT).Start();

                    if (0 < rr.Publications.Count)
                    {
                        // Taken before applying, from the last publication in the result.
                        var lastats = rr.Publications.Last().PublicationTime;

                        PullApply(rr);
                        ReportPublisher(atlast: lastats);

                        perfe.NumberOfEvents++;
                    }
                    else
                    {
                        loop = false;
                    }
                }
                while (loop == true);
            }
            catch (Exception x)
            {
                perfe.AddEventKey("DORLERIA.Replicator.PULL.Error");
                perfe.AddEventKey($"DORLERIA.Replicator.PULL.{x.GetType().Name}");
                // Any failure ends the loop and becomes the CompleteEvent's error; being async
                // void, the method reports errors only this way.
                error = x.PreserveStackTrace();
            }
            finally
            {
                perfe.Dispose();
            }

            QueueEvent(new CompleteEvent(error));
        }

        /// <summary>
        /// Writes each received change-set not yet known locally; repeats are counted as received
        /// but skipped.
        /// </summary>
        private void PullApply(ReplicationResult pullresult)
        {
            int received, applied;
            received = applied = 0;

            foreach (var p in pullresult.Publications)
            {
                received++;
                // The key derives from the collection URI, author, change-set time and identifier,
                // so a repeated publication maps to the same key and finds an existing status.
                var ckey = DORLERIADatabaseComputations.ComputeChangeSetKey(CollectionURI, p.Author, p.ChangeSetTime, p.ChangeSetIdentifier);

                ChangeSetStatus css;
                using (var db = new DbCommandContext(IO.GetConnection()))
                {
                    css = DORLERIAReplicationDA.GetChangeSetStatus(db, CollectionURI, ckey);
                }

                if (css != null)
                {
                    //
                    // M4278-09: in this implementation, we allow for receiving the same change-set
                    // multiple times because multiple changes source from the same stream may end
                    // up in the same publication. Continue handling the next change-set.
                    //
                }
                else
                {
                    Trace(false, $"U4278-11: DORLERIA replication PULL change-set {ckey.To20String()} ...");

                    var wo2 = new WriteOptions { Origin = Repository };
                    ChangeSet changeset;
                    // The publication is downloaded as the collection's user (a contingent refuses anonymous reads).
                    using (new DORLERIA.Streams.IO.Contexts.RepositoryReadContext() { Security = Security }.WithRepository(Repository))
                        changeset = PublicationLoader.LoadPublicationChangeSet(p, Repository);
                    // Written with the repository as Origin, marking it as replicated.
                    changeset = ((INamespaceIO)IO).Write(changeset, wo2);

                    Trace(ShowChangeSets, $"M4278-12: DORLERIA replication PULL change-set inserted:", changeset.ToDebugString());
                    applied++;
                }
            }

            Trace(Verbose, $"M4400-01: DORLERIA replication PULL received {received} change-set(s) of which {applied} were applied.");
        }

        /// <summary>
        /// Aggregates first when enabled, so the aggregated change-set is among the pending
        /// streams, then uploads batches until none are pending.
        /// </summary>
        private async void PushWork()
        {
            Exception error = null;
            PerformanceEvent perfe = new PerformanceEvent("DORLERIA.Replicator.PUSH");
            perfe.NumberOfEvents = 0;

            try
            {
                #region Aggregation
                //
                // Write a change-set that aggregates all regular non replicated change-sets
                // accrued between agregations.
                //

                if (UseAggregation == true)
                {
                    // perform aggregation ...
                    Trace(ShowAggregation, LogSeverity.network, $"R4930-12: DORLERIA replication AGGREGATE ...");
                    new DORLERIA4925ChangeSetAggregator(IO, RepositoryManager.Instance.LocalStreamCache).AggregateCollection(CollectionURI);
                }
                else
                {
                    Trace(ShowAggregation, LogSeverity.network, $"M5015-03: DORLERIA replication PUSH aggregation not enabled.");
                }

                #endregion

                #region Stream Loop

                while (true)
                {
                    // Each round rereads pending streams, so batches reported by the previous
                    // round are expected to drop out.
                    StreamReplicationStatus[] srlist = PushReadPending();
                    if (srlist.Length == 0) break;

                    ReplicationResult rr = await new ReplicationPushTask(this, srlist).Start();

                    if (0 < rr.UploadsMissingLSR?.Count)
                    {
                        Trace(true, LogSeverity.restraint, $"Q5015-09: TODO: mark LSR-missing streams.");
                    }

                    // Upload results are stored only when the push task returned them.
                    if (rr.UploadResults != null) ReportReplicationResult(rr);

                    // LastRTS stays MinValue in a round with nothing uploaded, and then no
                    // publisher time is recorded.
                    if (DateTime.MinValue != rr.LastRTS) // we uploaded some changes ...
                    {
                        ReportPublisher(rtslast: rr.LastRTS);
                        Trace(Verbose, $"M4400-02: DORLERIA replication PUSH sent {rr.NumberOfStreams} stream(s) and attached {rr.NumberOfAttachments} publication(s).");
                    }

                    // Counts streams and attachments for the performance event.
                    perfe.NumberOfEvents += rr.NumberOfStreams + rr.NumberOfAttachments;
                }

                #endregion
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();
            }
            finally
            {
                perfe.Dispose();
            }

            QueueEvent(new CompleteEvent(error));
        }
        #endregion

        #region Local Notification Settings and Methods

        /// <summary>
        /// Coalesces notifications: only the first since the last ApplyNotification queues a
        /// NotifyEvent. Example: five notifications during a pull queue one NotifyEvent, which
        /// Working drops, and one pull follows on Ready.
        /// </summary>
        void OnRepositoryNotification(object sender, NotificationEventArgs e)
        {
            bool queue = false;

            lock (_syncroot)
            {
                _lastrnotify = UniqueTimeSource.GetUniqueTime();

                if (_notifypending == false)
                {
                    _notifypending = true;
                    queue = true;
                }
            }

            if (queue == true)
            {
                QueueEvent(new NotifyEvent());
            }
        }

        /// <summary>
        /// Clearing the flag lets the next notification queue a new NotifyEvent.
        /// </summary>
        void ApplyNotification()
        {
            if (_notifypending == true)
            {
                _notifypending = false;
                QueueEvent(new PullEvent());
            }
        }
        #endregion

        #region Action Handling

        /// <summary>
        /// Runs on entering Working; every branch ends by queueing a CompleteEvent, and a
        /// synchronous throw is turned into one here.
        /// </summary>
        private void ActionStart(IActionEvent e)
        {
            var code = e.Action;
            
            try
            {
                Trace(ShowActions, $"M4297-01: DORLERIA replication {code.ToString().ToUpper()} start ...");

                switch (e)
                {
                    case BindEvent bind:
                        // A failed bind makes task.Result throw inside BindCompleted, so the last
                        // continuation sees that failure as its task's exception.
                        new ReplicationBindTask(this).Start().ContinueWith(task => BindCompleted(task, bind)).ContinueWith(h => this.ActionComplete(h));
                        break;

                    case PushEvent p:
                        {
                            // PushWork returns at its first await; its end arrives as a
                            // CompleteEvent.
                            PushWork();
                            break;
                        }

                    case PullEvent p:
                        {
                            PullWork();
                            break;
                        }

                    case SetupEvent setup:
                        {
                            // Completes at once, as the status is already cached.
                            StatusInquire(setup);
                            break;
                        }

                    default:
                        throw new ArgumentException($"E4271-05: DORLERIA replication action code {code} was not supported.");
                }
            }
            catch (Exception x)
            {
                ActionComplete(x);
            }
        }

        /// <summary>
        /// Refreshes PublisherStatus from the database and hands it to the BindAsync caller.
        /// </summary>
        private CollectionManifestPublication BindCompleted(Task<ReplicationBindResult> task, BindEvent bind)
        {
            PublisherStatus = QueryPublisherStatus();
            bind.Result = PublisherStatus;
            return (task.Result.Manifest);
        }

        private void ActionComplete(Exception ex)
        {
            QueueEvent(new CompleteEvent(ex));
        }

        /// <summary>
        /// A successful task has a null Exception, which completes the action without error.
        /// </summary>
        private void ActionComplete<T>(Task<T> task)
        {
            ActionComplete(task.Exception);
        }

        #endregion

        /// <summary>
        /// Entered on the first action while the bind task runs.
        /// </summary>
        class Setup : StateBase { public Setup() {

        } }
        class Ready : StateBase { public Ready() { } }
        
        /// <summary>
        /// NextState is Ready for ordinary actions and Closed for the push started by a close.
        /// </summary>
        class Working : StateBase
        {
            public StateBase NextState { get; }
            public IActionEvent Trigger { get; }
            public Working(StateBase next, IActionEvent trigger) { Trigger = trigger; NextState = next; }
        }

        /// <summary>
        /// Keeps the state that failed and its error.
        /// </summary>
        class Failed : StateBase
        {
            public StateBase Previous { get; }
            public Exception Error { get; }
            public Failed(StateBase previous, Exception error) { Previous = previous; Error = error; }
        }

        /// <summary>
        /// ShouldDispose decides whether Closed continues to Final.
        /// </summary>
        class Closed : StateBase
        {
            public bool ShouldDispose { get; }
            public Closed(bool dispose) { ShouldDispose = dispose; }
        }


        class NotifyEvent : EventBase { public NotifyEvent() { } }
        class CompleteEvent : EventBase { public Exception Error { get; } public CompleteEvent(Exception error) { Error = error; } }
        /// <summary>
        /// BindEvent and SetupEvent share the Status code; ActionStart tells them apart by type.
        /// </summary>
        class BindEvent : ActionEvent<CollectionPublisherStatus> { public BindEvent() : base(ActionCode.Status) { } }
        class SetupEvent : ActionEvent<CollectionPublisherStatus> { public SetupEvent() : base(ActionCode.Status) { } }
        class PullEvent : ActionEvent<ReplicationResult> { public PullEvent() : base(ActionCode.Pull) { } }
        class PushEvent : ActionEvent<ReplicationResult> { public PushEvent() : base(ActionCode.Push) { } }
        class ManifestEvent : WaitableEventTaskBase<IPublicationManifest, int> { public ManifestEvent(IPublicationManifest parameters) : base(parameters) { } }
        class ScheduleEvent : EventBase { public ScheduleEvent() { } }
        /// <summary>
        /// Dispose is true only for the close queued by Dispose(bool).
        /// </summary>
        class CloseEvent : WaitableEventTaskBase<int> { public bool Dispose { get; } public CloseEvent(bool dispose) { Dispose = dispose; } }
        class DisposedEvent : EventBase { public DisposedEvent() { } }
    }
}
