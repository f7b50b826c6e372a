/*
 * Runs the mount and close lifecycle of a workspace's inventory collection as an event-driven
 * state machine, and hands out the per-inventory services that are built on first use. Mount and
 * Close only queue events. Their handlers move the state through Initial, Mounting, Available or
 * Unavailable, Closing and back to Initial, or to Final once disposed. Callers wait on events that
 * are parked in waiter queues and completed when the matching state is entered. Entering Mounting
 * starts an asynchronous mount of the inventory and its dependent collections, and the outcome
 * comes back as a MountCompleteEvent or ErrorEvent. Closing disposes the services, then unmounts
 * the registered mount paths in reverse order and the inventory last.
 */
using DORLERIA.Collections.Data;
using DORLERIA.Contacts;
using DORLERIA.Dashboard;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Shell;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Common;
using Common.Collections;
using Common.Stateful;
using Security;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>
    /// State, SetState, QueueEvent, AddHandler, Trace and Warning come from the StatefulObject
    /// base. Each handler here acts only on the state it finds and reports other combinations as
    /// unhandled.
    /// </summary>
    internal class InventoryManager : StatefulObject, IInventoryManager
    {
        /// <summary>
        /// Held while InventoryMountWork runs. Mount and close requests that arrive now are parked
        /// in the waiter queues instead of being answered.
        /// </summary>
        protected class Mounting : StateBase
        {
        }

        /// <summary>
        /// Holds the mounted inventory entry, which Entry exposes and Closing keeps for the final
        /// unmount.
        /// </summary>
        protected class Available : StateBase
        {
            public ICollectionManagerEntry Entry { get; }

            public Available(ICollectionManagerEntry entry)
            {
                Entry = entry;
            }
        }

        /// <summary>
        /// Left after a failed mount and keeps its error. A later Mount may retry from here,
        /// because ProcessMountStart accepts this state like Initial.
        /// </summary>
        protected class Unavailable : StateBase
        {
            public Exception Error { get; }

            public Unavailable(Exception error) => Error = error;
        }

        /// <summary>
        /// Keeps the Available state it replaced, so CloseWork knows which inventory entry to
        /// unmount last.
        /// </summary>
        protected class Closing : StateBase
        {
            public Available Previous { get; }

            public Closing(Available available)
            {
                Previous = available;
            }
        }

        /// <summary>
        /// Its Task is what Mount returns. The task finishes through _mountwaiters when the event
        /// was parked, or else at the end of ProcessMountStart.
        /// </summary>
        protected class MountStartEvent : WaitableEventTaskBase<int>
        {
            public MountStartEvent()
            {
            }
        }

        protected class MountCompleteEvent : EventBase
        {
            public ICollectionManagerEntry Entry { get; }

            public MountCompleteEvent(ICollectionManagerEntry entry)
            {
                Entry = entry;
            }
        }

        protected class NotificationReceiveEvent : EventBase
        {
            public DORLERIA.Notifications.NotificationEventArgs Arguments { get; }

            public NotificationReceiveEvent(DORLERIA.Notifications.NotificationEventArgs args)
            {
                Arguments = args;
            }
        }

        /// <summary>
        /// Carries app-event info from OnAppEvent into the state machine, so the store is only
        /// touched by a handler that checks the state.
        /// </summary>
        protected class NotificationCaptureEvent : EventBase
        {
            public INotificationInfo Info { get; }

            public NotificationCaptureEvent(INotificationInfo info)
            {
                Info = info;
            }
        }        
        
        /// <summary>
        /// Queued by UnMounted to reset the manager to Initial.
        /// </summary>
        protected class UnMountedEvent : EventBase
        {
            public UnMountedEvent()
            {
            }
        }

        /// <summary>
        /// Its Task is what Close returns. Dispose also queues this event, but without waiting on
        /// it.
        /// </summary>
        protected class CloseEvent : WaitableEventTaskBase<int>
        {
            public CloseEvent()
            {
            }
        }

        protected class CloseCompleteEvent : EventBase
        {
            public CloseCompleteEvent()
            {
            }
        }

        /// <summary>
        /// Carries the failure of the mount work from OnInventoryMountCompleted to ProcessError.
        /// </summary>
        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Close requests parked while mounting or closing. They are completed with no error when
        /// Initial or Final is entered.
        /// </summary>
        private readonly WaitableEventQueue<CloseEvent> _closewaiters;
        /// <summary>
        /// Mount requests parked during Mounting. They are completed when Available is entered, or
        /// with the error when Unavailable is entered.
        /// </summary>
        private readonly WaitableEventQueue<MountStartEvent> _mountwaiters;
        /// <summary>
        /// Service holders that InvalidateServices replaces when a fresh mount starts. Each value
        /// is built on first access by its matching Validate method.
        /// </summary>
        private Lazy<IMountManager> _mountmanager;
        private Lazy<IRepositoryPreferences> _repositorypreferences;
        private Lazy<IContactManager> _contactmanager;
        private Lazy<IDashboardManager> _dashboard;
        private Lazy<IPostingManager> _postings;
        private Lazy<INotificationStore> _notifications;
        private Lazy<INotificationAcquirer> _notificationacquire;
        private Lazy<IPublicationManager> _publications;
        /// <summary>
        /// Mount paths to unmount on close, kept in the order they were first registered. A path
        /// registered twice is kept only once.
        /// </summary>
        private readonly OrderedSet<string> _unmountlist;
        /// <summary>
        /// Guards _unmountlist, which RegisterMount fills and CloseWork copies.
        /// </summary>
        private readonly object _syncroot = new object();
        /// <summary>
        /// Collects every service the Validate methods register, so CleanupServices can dispose
        /// them together.
        /// </summary>
        private DisposalContext _disposal;

        public IDashboardManager Dashboard => _dashboard.Value;

        public IContactManager ContactManager => _contactmanager.Value;

        /// <summary>
        /// Null unless the state is Available.
        /// </summary>
        public ICollectionManagerEntry Entry => (State as Available)?.Entry;

        public int ID { get; }

        public bool IsMounting => State is Mounting;

        public bool IsAvailable => State is Available;

        public IMountManager MountManager => _mountmanager.Value;

        public INotificationAcquirer NotificationAcquirer => _notificationacquire.Value;

        public DORLERIA.Notifications.INotificationStore Notifications => _notifications.Value;

        public IPostingManager Postings => _postings.Value;

        public IPublicationManager Publications => _publications.Value;

        protected IRepositoryLocator Repository => Workspace.DefaultRepository;

        public IRepositoryPreferences RepositoryPreferences => _repositorypreferences.Value;

        public string Selector { get;  }
        protected ISecurityContext Security => Workspace.DefaultSecurity;
        public bool WasDisposed { get; private set; }
        protected DORLERIAWorkspace Workspace { get; }

        public InventoryManager(DORLERIAWorkspace workspace, string selector = null)
        {
            ID = ObjectNumberFactory.GetNextID();
            Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));        
            Selector = selector ?? "0"; // 0 = inventory "@0".

            _disposal = new DisposalContext(true);
            _mountwaiters = new WaitableEventQueue<MountStartEvent>();
            _closewaiters = new WaitableEventQueue<CloseEvent>();
            _unmountlist = new OrderedSet<string>();

            // All holder fields are still null here, so every service holder is created.
            InvalidateServices();

            // Each event type is routed to exactly one handler; elsewhere the code only queues
            // events.
            AddHandler<MountStartEvent>(ProcessMountStart);
            AddHandler<MountCompleteEvent>(ProcessMountComplete);            
            AddHandler<NotificationReceiveEvent>(ProcessNotificationReceive);
            AddHandler<NotificationCaptureEvent>(ProcessNotificationCapture);
            AddHandler<CloseCompleteEvent>(ProcessCloseComplete);
            AddHandler<UnMountedEvent>(ProcessUnMounted);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<CloseEvent>(ProcessClose);
        }        

        /// <summary>
        /// For ID 7 this appends "(7)" to the base text, which tells instances apart in traces.
        /// </summary>
        public override string ToString() => base.ToString() + "(" + ID.ToString() + ")";

        /// <summary>
        /// Quotes a value for a log message; a missing value shows as null.
        /// </summary>
        private static string Quote(string argument) => argument?.Quote() ?? "null";

        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryStateTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryEventTraceFlag));
        protected bool Verbose =>
            ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryVerboseTraceFlag)) ||
            ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceVerboseTraceFlag));
        /// <summary>
        /// Mount traces show under their own flag or under either verbose flag.
        /// </summary>
        protected bool ShowMount => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAMountVerboseTraceFlag));

        /// <summary>
        /// A holder is replaced when it is still null or its value was already built, so the next
        /// access builds a service for the new inventory; a holder that was never read keeps its
        /// pending factory. On the first call all eight holders are created. On a remount after
        /// only MountManager was read, only that holder is replaced. Services that were already
        /// built were added to _disposal and are disposed by CleanupServices, not here.
        /// </summary>
        private void InvalidateServices()
        {
            if(_mountmanager?.IsValueCreated ?? true)
            {
                _mountmanager = new Lazy<IMountManager>(ValidateMountManager);            
            }

            if(_repositorypreferences?.IsValueCreated ?? true)
            {
                _repositorypreferences = new Lazy<IRepositoryPreferences>(ValidateRepositoryPreferences);
            }

            if(_contactmanager?.IsValueCreated ?? true)
            {
                _contactmanager = new Lazy<IContactManager>(ValidateContactManager);
            }

            if(_postings?.IsValueCreated ?? true)
            {
                _postings = new Lazy<IPostingManager>(ValidatePostingManager);
            }

            if(_dashboard?.IsValueCreated ?? true)
            {
                _dashboard = new Lazy<IDashboardManager>(ValidateDashboardManager);
            }

            if(_notifications?.IsValueCreated ?? true)
            {
                _notifications = new Lazy<INotificationStore>(ValidateNotifications);
            }

            if(_notificationacquire?.IsValueCreated ?? true)
            {
                _notificationacquire = new Lazy<INotificationAcquirer>(ValidateNotificationAcquirer);
            }

            if(_publications?.IsValueCreated ?? true)
            {
                _publications = new Lazy<IPublicationManager>(ValidatePublicationManager);
            }
        }

        /// <summary>
        /// Opens the publication store file under a local lock and registers the manager for
        /// disposal at close. Failures propagate to whoever reads Publications.
        /// </summary>
        private IPublicationManager ValidatePublicationManager()
        {
            var fa = new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultPublicationStoreFileName,
                LockDomain.Local);
            var pm = new DORLERIAPublicationManager(fa);
            _disposal.AddDisposal(pm);
            return pm;
        }

        private IMountManager ValidateMountManager()
        {
            // The mount manager saves the table on each change, so it opens it for writing too.
            var fa = new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultMountTableFileName,
                LockDomain.Local);
            var mp = new MountManager(fa);
            _disposal.AddDisposal(mp);
            return mp;
        }

        private IRepositoryPreferences ValidateRepositoryPreferences()
        {
            var fa = new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultRepositorySettingsFileName,
                LockDomain.Local);
            var mp = new RepositoryPreferencesManager(fa);
            _disposal.AddDisposal(mp);
            return mp;
        }

        /// <summary>
        /// Built straight from the workspace and registered for disposal; construction failures
        /// reach the caller of ContactManager.
        /// </summary>
        private IContactManager ValidateContactManager()
        {
            var m = new DORLERIAContactManager(Workspace);
            _disposal.AddDisposal(m);
            return m;
        }

        private IPostingManager ValidatePostingManager()
        {
            // The type is found by its full name at run time and constructed with the workspace as
            // its only argument. Failures are not caught and reach whoever reads Postings.
            var t = PartialTypeResolver.Resolve("DORLERIA.Shell.DORLERIAPostingManager");
            var m = (IPostingManager)Activator.CreateInstance(t, Workspace);
            _disposal.AddDisposal(m);
            return m;
        }

        /// <summary>
        /// A failure is logged and yields null, so Dashboard then returns null instead of throwing.
        /// </summary>
        private IDashboardManager ValidateDashboardManager()
        {
            IDashboardManager dm;
            try
            {
                var t = PartialTypeResolver.Resolve("DORLERIA.Dashboard.DORLERIADashboardManager");
                dm = (IDashboardManager)Activator.CreateInstance(t, Workspace);
                _disposal.AddDisposal(dm);
            }
            catch(Exception e)
            {
                Warning(true, "W4994-01: dashboard manager unavailable:", e);
                dm = null;
            }

            return dm;
        }

        private INotificationStore ValidateNotifications()
        {
            INotificationStore ns;
            try
            {
                var fa = new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultNotificationsFileName,
                    LockDomain.Local);
                var t = PartialTypeResolver.Resolve("DORLERIA.Notifications.DORLERIANotificationStore");
                ns = (INotificationStore)Activator.CreateInstance(t, fa);
                // The store is cast to IDisposable for registration. If the type lacks that
                // interface the cast throws, and the catch turns this into a null store as well.
                _disposal.AddDisposal((IDisposable)ns);
            }
            catch(Exception e)
            {
                Warning(true, "W5092-10: notification store unavailable:", e);
                ns = null;
            }

            return ns;
        }

        /// <summary>
        /// Unlike the other services, the acquirer is not added to _disposal. A failure is logged
        /// and yields null.
        /// </summary>
        private INotificationAcquirer ValidateNotificationAcquirer()
        {
            INotificationAcquirer ns;
            try
            {
                var t = PartialTypeResolver.Resolve("DORLERIA.Notifications.DORLERIANotificationAcquirer");
                ns = (INotificationAcquirer)Activator.CreateInstance(t, Workspace);
            }
            catch(Exception e)
            {
                Warning(true, "W5092-14: notification acquirer unavailable:", e);
                ns = null;
            }

            return ns;
        }

        /// <summary>
        /// Only queues the event; the returned task completes when ProcessClose or a later state
        /// entry answers it.
        /// </summary>
        public Task Close() => QueueEvent(new CloseEvent()).Task;

        public Task<int> Mount() => QueueEvent(new MountStartEvent()).Task;        

        /// <summary>
        /// Passes the context through the certificate registry and registers the context it gets
        /// back, using an installer over the inventory projector. Without a projector it throws
        /// NotSupportedException.
        /// </summary>
        public void Register(ISecurityContext security)
        {
            security = Workspace.Certificates.RegisterContext(security);

            var fsp = Workspace.TryOpenInventoryProjector();
            if(fsp != null)
            {
                var ix = new InventoryInstaller(fsp);
                ix.Register(security);
            }
            else
            {
                throw new NotSupportedException("E4510-16: inventory unavailable.");
            }
        }

        /// <summary>
        /// Ready collections, other than the default application, join the unmount list so a close
        /// removes them. Every report reaches the mount manager, which is built here if needed.
        /// Only an Available inventory forwards the report to publications.
        /// </summary>
        public void Report(ICollectionManagerEntry centry)
        {
            Trace(ShowMount, "R4946-02: collection " + 
                Quote(centry.CollectionURI) + " " +
                (centry.IsReady ? "mounted" : centry.IsMounting ? "mounting" : "unmounted") +
                " at " + Quote(centry.FileName) + " in state [" + (State?.ToString()) + "] ...");

            if(centry.IsReady && !centry.IsDefaultApplication)
            {
                RegisterMount(centry.CollectionURI, centry.FileName);
            }

            MountManager.Report(centry);

            if(State is Available)
            {
                ReportToPublications(centry);
            }
        }

        private void ReportToPublications(ICollectionManagerEntry centry)
        {
            // A collection still mounting counts as mounted. For example, IsReady false with
            // IsMounting true gives Mounted; only when both are false is UnMounted reported.
            var evid = centry.IsReady || centry.IsMounting ? 
                       PublicationEventKind.Mounted : PublicationEventKind.UnMounted;
        
            Publications.Report(centry.CollectionURI, evid, 
                PublicationOperations.GetReportParameters(centry.Manifest, Security));
        }

        /// <summary>
        /// Only traces; no state changes until UnMounted.
        /// </summary>
        public void UnMounting()
        {
            Trace(ShowMount, "R4841-06: unmounting ...");
        }

        /// <summary>
        /// The reset to Initial happens later, when the queued event is handled.
        /// </summary>
        public void UnMounted()
        {
            Trace(ShowMount, "R4841-06: unmounted ...");
            QueueEvent(new UnMountedEvent());
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if(snew is Mounting)
            {
                Trace(Verbose, "M4441-08: inventory mounting ...");

                // Entering a fresh "Mounting" state introduces a new collection
                // and thus services need to be invalidated.
                InvalidateServices();
                
                // The mount runs unawaited. Its continuation queues the outcome back as an event,
                // so the state only changes on the event path.
                InventoryMountWork().ContinueWith(OnInventoryMountCompleted);
                return; // done.
            }

            if(snew is Available)
            {
                OnEnterAvailable();
                return; // done.
            }

            // Answers every parked Mount with the failure.
            if(snew is Unavailable di)
            {
                Warning(true, "W4441-10: inventory unavailable.");
                _mountwaiters.Complete(di.Error);
                return;
            }

            if(snew is Closing closing)
            {
                // CloseWork runs unawaited and reports its end by queuing CloseCompleteEvent.
                CloseWork(closing.Previous.Entry);
                return;
            }

            // Only close Events on these states; notifications are followed again once Available.
            if(snew is Initial || snew is Final)
            {
                // Unsubscribing here pairs with OnEnterAvailable. Close waiters are answered with
                // no error whether the close went through Closing or came straight from another
                // state.
                NotificationDispatcher.RawEvent -= OnRawEvent;
                NotificationDispatcher.AppEvent -= OnAppEvent;
                _closewaiters.Complete(null);
                return;
            }
        }

        /// <summary>
        /// Marks the workspace's inventory as mounted, follows dispatcher events from now on, and
        /// then releases every parked Mount.
        /// </summary>
        private void OnEnterAvailable()
        {
            Trace(Verbose, "M4441-08: inventory mounted.");
            Workspace.SetInventoryMounted(this);

            // Follow notifications ...
            NotificationDispatcher.RawEvent += OnRawEvent;            
            NotificationDispatcher.AppEvent += OnAppEvent;

            _mountwaiters.Complete();
        }

        /// <summary>
        /// When the mount failed, task.Exception holds an AggregateException and is passed on as it
        /// is. Result is only read after that check, so a faulted task never reaches it.
        /// </summary>
        private void OnInventoryMountCompleted(Task<ICollectionManagerEntry> task)
        {
            Exception error = task.Exception;
            if (error != null)
            {
                QueueEvent(new ErrorEvent(error));
                return; // done.
            }

            QueueEvent(new MountCompleteEvent(task.Result));
        }

        /// <summary>
        /// wait records whether the waiter queue took ownership of the event. If it did, the
        /// finally block leaves completion to _mountwaiters; otherwise the event completes here,
        /// with the caught error or with none. For example, in Available the method returns at once
        /// and the finally block completes the event, so Mount resolves without remounting.
        /// </summary>
        private void ProcessMountStart(MountStartEvent e)
        {
            bool wait = false;
            Exception error = null;
            try
            {
                if(State is Initial || State is Unavailable)
                {
                    // If the workspace refuses, the throw is caught below, the caller's task
                    // fails, and the state stays unchanged.
                    if(Workspace.CanInventoryBeMounted)
                    {
                        // The event is enqueued before SetState, so it is already waiting when
                        // entering Mounting starts the work.
                        wait = _mountwaiters.Enqueue(e);
                        SetState(new Mounting());
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "E4441-05: conditions to mount inventory are not met.");
                    }
                    return;
                }

                if(State is Mounting)
                {
                    // A second Mount during mounting joins the wait of the first.
                    wait = _mountwaiters.Enqueue(e);
                    return;
                }

                if(State is Available)
                {
                    return;
                }

                if(State is Unavailable iu)
                {
                    throw new InventoryUnavailableException("E4441-06: inventory is not available.", iu.Error);
                }

                throw new InvalidOperationException("E4441-07: cannot mount" +
                    " in state [" + (State?.ToString()) + "].");                
            }
            catch(Exception x)
            {
                error = x;
            }
            finally
            {
                if(!wait)
                {
                    e.Complete(error);
                }
            }
        }

        private void ProcessMountComplete(MountCompleteEvent e)
        {
            // If a close was parked during mounting, the manager goes straight from Available to
            // Closing, so that close is answered when CloseWork ends.
            if(State is Mounting)
            {                
                SetState(new Available(e.Entry));
                // A close that came while mounting (a logout) closes the inventory now.
                if(!_closewaiters.IsEmpty && State is Available available)
                {
                    SetState(new Closing(available));
                }
                return;
            }

            // A completion in any other state is only reported, for example after an
            // UnMountedEvent reset the state to Initial while the mount was running.
            ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Moves to Initial from any state; entering Initial unsubscribes from notifications and
        /// answers parked closes.
        /// </summary>
        private void ProcessUnMounted(UnMountedEvent e)
        {
            if(!(State is Initial))
            {
                SetState(new Initial());
            }
        }

        private void ProcessNotificationReceive(NotificationReceiveEvent e)
        {
            // Currently, notifications are not considered in the normal route.
            // Instead, "App-Events" emitted from a higher level of abstraction
            // are forwarded by the dispatcher through a "Capture-Event" ...

            if(State is Available)
            {
                Trace(true, LogSeverity.highlight, "M5094-12: unused " +
                    "[" + nameof(NotificationReceiveEvent) + "]");
                return; // done.
            }

            ReportUnhandledEvent(e);
        }

        private void ProcessNotificationCapture(NotificationCaptureEvent e)
        {
            // Only info flagged for capture is written to the store; other app events are dropped.
            if(State is Available)
            {
                if(e.Info.ShouldCapture)
                {
                    Notifications.Update(e.Info);
                }
                return; // done.
            }

            // In Final the event is dropped without a report; every other state reports it as
            // unhandled.
            if(State is Final)
            {
                return; // done.
            }

            ReportUnhandledEvent(e);
        }

        /// <summary>
        /// As in ProcessMountStart, wait tells whether _closewaiters will complete the event.
        /// Available starts closing, Mounting parks the request, and any other state resets at
        /// once: to Initial for reuse, or to Final after disposal.
        /// </summary>
        private void ProcessClose(CloseEvent e)
        {
            bool wait = false;
            Exception error = null;
            try
            {
                if(State is Available available)
                {
                    wait = _closewaiters.Enqueue(e);
                    SetState(new Closing(available));
                    return;
                }

                // A close during mounting is parked; the mount's completion closes the inventory
                // (or, when it failed, returns to Initial or Final), which answers it.
                if(State is Mounting)
                {
                    wait = _closewaiters.Enqueue(e);
                    return;
                }

                // Example: Dispose while Initial queues a CloseEvent with WasDisposed true, so the
                // state becomes Final and the finally block completes the event.
                if(!WasDisposed)
                {
                    SetState(new Initial()); // Re-usable inventory mount.
                }
                else
                {
                    SetState(new Final()); // Final disposal.
                }                
            }
            catch(Exception x)
            {
                error = x;
            }
            finally
            {
                if(!wait)
                {
                    e.Complete(error);
                }
            }
        }

        /// <summary>
        /// Ends a close started from Available. Entering Initial then answers the parked close
        /// waiters.
        /// </summary>
        private void ProcessCloseComplete(CloseCompleteEvent e)
        {
            if(State is Closing)
            {
                Trace(Verbose, "M4935-09: inventory closed, " +
                    "return to initial state.");
                SetState(new Initial()); // Re-usable inventory mount.
                return; // done.
            }
            
            ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Entering Unavailable answers the mount waiters with the error. Parked close waiters then
        /// have nothing to close, so the state moves on to Final after disposal, or else to
        /// Initial, which answers them. An error that arrives while already Unavailable is only
        /// reported.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if(!(State is Unavailable))
            {
                var error = e.Error?.PruneToSignificant() ??
                    new ApplicationException("E4441-12: unspecified inventory error.");

                Warning(true, "E4441-09: inventory mount failed:", e.Error);

                SetState(new Unavailable(e.Error));
                // A close that came while mounting is answered: nothing is left to close.
                if(!_closewaiters.IsEmpty)
                {
                    SetState(WasDisposed ? new Final() : new Initial());
                }
                return; // done.
            }

            ReportUnhandledEvent(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Set before the close is queued, so ProcessClose and ProcessError choose Final
            // instead of Initial.
            WasDisposed = true;
            QueueEvent(new CloseEvent()); // complete workspace shutdown anyway.
        }

        /// <summary>
        /// Disposes everything the Validate methods registered, after tracing how many objects
        /// there are.
        /// </summary>
        private void CleanupServices()
        {
            Trace(Verbose, "M4972-05: disposing services " + 
                _disposal.NumberOfObjects.ToString() + ":", _disposal.Items.ToSeparatorList("\n"));
            _disposal.Dispose();
        }

        private void OnRawEvent(object sender, NotificationEventArgs args)
        {
        }

        /// <summary>
        /// Only queues the info, so the store is updated by ProcessNotificationCapture according to
        /// the current state.
        /// </summary>
        private void OnAppEvent(object sender, INotificationInfo info)
        {
            Trace(Verbose, "M5095-06: inventory app-event " + Quote(info.Kind) + " received ...");
            QueueEvent(new NotificationCaptureEvent(info)); // forward to inventory state machine.
        }

        /// <summary>
        /// Reads one mount table from the inventory file system. Open and parse errors propagate to
        /// LoadBasicMountTables.
        /// </summary>
        protected MountTable LoadBasicMountFile(IFileSystemProjector fs, string pathspec)
        {
            MountTable mtab;
            using(var stream = fs.OpenFile(pathspec, FileMode.Open, FileAccess.ReadWrite))
            {
                var mtaser = new MountTableSerializer();
                mtab = mtaser.Load(stream); // Throws.
            }

            return mtab;
        }

        /// <summary>
        /// Reads each listed file under "mount" in the inventory namespace. A missing file is
        /// skipped silently and a load failure is logged and skipped, so the result may be empty.
        /// Only a missing namespace throws, and that fails the whole mount.
        /// </summary>
        protected MountTable[] LoadBasicMountTables(ICollectionManagerEntry inventry)
        {
            var filelist = new string[] { DORLERIAWorkspace.DefaultMountFileName };
            var mlist = new List<MountTable>();

            INamespaceIO lio = inventry.FS?.IO;
            if(lio == null)
            {
                throw new ArgumentException("E4497-01: inventory namespace required.");
            }

            foreach(var file in filelist)
            {
                var lpath = new string[] { "mount", file };
                var spec = lpath.ToPath();

                if(lio.Exists(lpath))
                {
                    Trace(Verbose, "M4351-06: mount script " + Quote(spec) + " loading ...");
                    try
                    {
                        mlist.Add(LoadBasicMountFile(inventry.FS, spec));
                    }
                    catch(Exception x)
                    {
                        Warning(true, "W4351-05: mount script " + Quote(spec) + " loading failed:", x);
                    }
                }
            }

            return mlist.ToArray();
        }

        /// <summary>
        /// Asks the mount manager for auto-mount records only. Any failure is logged and gives an
        /// empty table, which InstallMountTables then drops.
        /// </summary>
        private async Task<MountTable> LoadMountTable()
        {
            var query = new MountTableQuery();
            query.AutoMountOnly = true;

            MountTable result;

            try
            {                
                var records = await MountManager.ReadMountRecords(query);
                result = new MountTable(records); // copy.
            }
            catch(Exception x)
            {
                var error = x.PruneToSignificant();

                Warning(true, "E4935-11: mount manager request failed: " + error.Message, error);

                // Cannot use mount manager to get the current mount table.
                result = new MountTable();
            }

            return result;
        }

        /// <summary>
        /// Example: a basic table with 2 records plus an empty manager table leaves one table, so
        /// the trace reads "2 record(s) from 1 table(s)". Every resulting mount path joins the
        /// unmount list.
        /// </summary>
        private async Task InstallMountTables(ICollectionManagerEntry entry)
        {
            var mtables = LoadBasicMountTables(entry);

            mtables = mtables.
                Append(await LoadMountTable()).
                Where(t => t.Count > 0).ToArray();

            Trace(ShowMount, "M4935-02: mounting " +
                mtables.Sum(t => t.Count).ToString() + " record(s) from " + 
                mtables.Length.ToString() + " table(s) ...");

            // Failures of Workspace.Mount itself are not caught here and fail the inventory mount.
            var results = await Workspace.Mount(mtables);
            RegisterMountResult(results);
        }

        /// <summary>
        /// Records a path once. The trace only appears the first time, because OrderedSet.Add
        /// reports false for a duplicate.
        /// </summary>
        private void RegisterMount(string colluri, string mountpath)
        {
            var added = false;
            lock(_syncroot)
            {
                added = _unmountlist.Add(mountpath);
            }

            if(added)
            {
                Trace(ShowMount, "M4946-03: collection " + Quote(colluri) + 
                    " scheduled for unmounting.");
            }
        }

        /// <summary>
        /// Registers each mounted path for unmounting and then passes all the results to the mount
        /// manager.
        /// </summary>
        private void RegisterMountResult(params MountTableResult[] results)
        {
            foreach(var rconn in results)
            {
                RegisterMount(rconn.CollectionURI, rconn.MountPath);
            }

            MountManager.Report(results);
        }
        
        /// <summary>
        /// Requires a default repository and security context. It mounts the inventory at "@" and
        /// then installs its contents. An exception from any unguarded step faults the task, and
        /// ProcessError turns that into Unavailable.
        /// </summary>
        private async Task<ICollectionManagerEntry> InventoryMountWork()
        {
            var workspaceselector = Selector;
            
            Trace(Verbose, "M4376-14: ++++ MOUNT INVENTORY +++++");
            if(Repository == null)
            {
                throw new InvalidOperationException("E4375-14: default repository required.");
            }
            if(Security == null)
            {
                throw new InvalidOperationException("E4375-15: default security required.");
            }

            var colluri = DORLERIAWorkspace.BuildWorkspaceURI(Security, workspaceselector);

            var mp = new CollectionMountParameters();
            mp.CreateIf = true;
            mp.MountPath = "@"; // inventory point location.
            mp.Security = Security;            
            mp.ConnectionString = Workspace.DefaultConnectionString;
            // OfType drops a null Location, which leaves an empty list rather than a list holding
            // one null entry.
            mp.Repositories = new string[] { Repository.Location }.OfType<string>().ToList();

            var entry = await Workspace.Mount(colluri, mp);

            if(!entry.IsInventory)
            {
                // This may never occur, but for debugging.
                Warning(true, "M4376-02: inventory collection flag expected.");
            }

            Trace(Verbose, "M4375-16: inventory " + Quote(entry.CollectionURI) + " mounted.");

            Trace(Verbose, "M4999-05: install user and default groups ...");
        
            // This installation is not guarded, so its exceptions fail the mount. The later steps
            // run in the order shown, each awaited before the next starts.
            InstallInventory(entry);
            {
                Trace(Verbose, "M4936-06: install repository preferences ...");
                await InstallRepositoryPreferences();

                Trace(Verbose, "M4936-06: install mount-tables ...");
                await InstallMountTables(entry);

                Trace(Verbose, "M4936-06: install publication-cache ...");
                await InstallPublicationCache();
            }
            Trace(Verbose, "M4376-14: ----- MOUNT INVENTORY -----");

            return entry;
        }

        private async Task InstallTrust()
        {
            IManifestEntry mentry;

            try
            {
                // Discover certificate.
                mentry = await Workspace.ManifestCache.GetContactEntry(Security.UserName);
                Workspace.Trust.Register(mentry);
            }
            catch(Exception x)
            {
                Warning(true, "W5001-08: @InstallTrust failed: " + x.Message, x);
            }
        }

        /// <summary>
        /// Enlists the default repository, refreshes the stored preferences from its monitor status
        /// and then enlists every stored repository. Any failure along the way is logged and
        /// ignored, so the mount goes on.
        /// </summary>
        private async Task InstallRepositoryPreferences()
        {
            try
            {
                Workspace.Repositories.Enlist(Repository);

                var status = await Workspace.Repositories.GetMonitorStatus(Repository, false);
                await RepositoryPreferences.Update(status);

                var settings = await RepositoryPreferences.GetSettings(Repository);
                // Example: a stored priority of 0 is raised to the home default; any value of 1 or
                // more is left as it is.
                if(settings.SearchPriority < 1)
                {
                    // Let default search priority be lower when entering:
                    await RepositoryPreferences.SetSearchPriority(Repository, DORLERIAWorkspace.DefaultHomeSearchPriority);

                    Trace(Verbose, "M4935-20: search priority adjusted for " + 
                        Quote(Repository.Location) + ".");
                }

                // Adding repositories for contact and posting is same as regular list ...
                Workspace.Repositories.Enlist(await LookupRepositoryLocators());
            }
            catch(Exception x)
            {
                Warning(true, "E4948-12: repository preferences installation error, " +
                    "ignored: " + x.Message, x);
            }
        }

        /// <summary>
        /// A null query asks for all stored settings, and each location is resolved to a locator
        /// through RepositoryManager.
        /// </summary>
        private async Task<IRepositoryLocator[]> LookupRepositoryLocators()
        {
            var all = await RepositoryPreferences.GetSettings((RepositoryQuery)null);
            return all.Select(r => RepositoryManager.Lookup(r.Location)).ToArray();
        }

        /// <summary>
        /// Mounts the hidden cache at "~", creating it when absent, and registers it so a close
        /// unmounts it. Mount failures are not caught and fail the inventory mount.
        /// </summary>
        private async Task InstallPublicationCache()
        {
            var mp = new CollectionMountParameters();
            mp.CreateIf = true;
            mp.MountPath = "~";
            mp.Security = Security;
            mp.IsHidden = true;

            var entry = await Workspace.Mount("dorleria:builtin:publication-cache", mp);

            RegisterMount("dorleria:builtin:publication-cache", mp.MountPath);
        }

        /// <summary>
        /// Services are disposed first. Then every registered path is unmounted, and the inventory
        /// itself last. Unmount failures are logged and not rethrown, so CloseCompleteEvent still
        /// follows them.
        /// </summary>
        private async Task CloseWork(ICollectionManagerEntry entry)
        {
            Trace(ShowMount, "M4946-08: dispose services ...");
            CleanupServices();

            try
            {
                string[] mplist;
                lock(_syncroot)
                { 
                    // The reversed copy is taken under the lock. Paths registered as A, B, C are
                    // unmounted as C, B, A; the tasks all start together, so this fixes only the
                    // order in which they start.
                    mplist = _unmountlist.Reverse().ToArray();
                }

                var tasks = mplist.Select(e => Workspace.UnMount(e)).ToArray();
                Trace(ShowMount, "M4842-20: inventory unmounting " + tasks.Length.ToString() + 
                    " collection(s) ...", ObjectDebugFormatter.ToDebugString(mplist));
                
                var all = await Task.WhenAll(tasks);
                // Each unmount yields a bool. With three paths of which two return true, the
                // counts differ and a warning is logged.
                var countunmount = all.Count(b => b);
                if(countunmount != tasks.Length)
                {
                    Warning(true, "W5110-03: inventory could not unmount all collections.");
                }
            }
            catch(Exception x)
            {
                var error = x.PruneToSignificant();
                    
                Warning(true, "W4842-21: inventory unmount failed: " + error.Message, error);
            }

            try
            {
                Trace(ShowMount, "M4946-06: unmounting inventory ...");
                await Workspace.UnMount(entry);
            }
            catch(Exception x)
            {
                var error = x.PruneToSignificant();

                Warning(true, "W4946-05: inventory unmount failed: " + error.Message, error);
            }
            
            QueueEvent(new CloseCompleteEvent());
        }

        /// <summary>
        /// Registers the default groups first and then the security context of the entry, using an
        /// installer over the inventory's file system.
        /// </summary>
        private void InstallInventory(ICollectionManagerEntry entry)
        {
            var installer = new InventoryInstaller(entry.FS);
            installer.RegisterDefaultGroups();
            installer.Register(entry.Security);
        }
    }
}
