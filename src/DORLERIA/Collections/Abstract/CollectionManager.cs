/*
 * Keeps a registry of collections, keyed by normalized collection URI, and a tree that maps
 * presentation paths to mounted entries, and routes reads, writes, file opens, locks and change
 * notifications through them. Mounting, unmounting, mount-table installation, manifest reads,
 * application activation and disposal are queued as events to the state machine inherited from
 * StatefulObject. Their handlers run on its event loop and complete the waitable events that
 * callers await. Slow work, such as acquiring a collection, mount and unmount notification and
 * entry disposal, runs on tasks that queue follow-up events like MountCompletedEvent and
 * UnMountCompletedEvent back to the loop. The state leaves Initial for Ready on the first mount or
 * manifest read, and disposal moves Ready through Disposing, where all collections are unmounted,
 * to Final. Protection, certificates, trust, manifest cache and repository monitor are created
 * lazily, and their setters accept a replacement only before first use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Entries;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Namespaces;
using DORLERIA.Publications;
using DORLERIA.Replication;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Validation;
using Common;
using Common.Stateful;
using Security;
using Security.Context;


namespace DORLERIA.Collections.Abstract
{
    /// <summary>
    /// Subclasses can extend it through OnGetService, Messages, ValidateProtection,
    /// CleanupCollectTasks and the virtual On... hooks; the hooks named OnMountCompleted and
    /// OnUnMountCompleted run off the event loop and check that they are not called inside event
    /// processing.
    /// </summary>
    public abstract class CollectionManager : Common.Stateful.StatefulObject,
        ICollectionFactoryParameters, ICollectionManagerClients, IGroupSecurityFactory,
        ICollectionPresenter, ICollectionFactory, IServiceProvider, ICollectionManager,
        ICollectionManagerBase, INamespaceIO, ICryptogramHandler, IManifestSource
    {
        /// <summary>
        /// Presentation path segments to mounted entries; nodes along a path that have no entry
        /// hold null, which reads treat as intermediate folders. Every access locks on the tree
        /// itself.
        /// </summary>
        readonly Common.Tree<CollectionEntry> _tree;
        /// <summary>
        /// Normalized URI string to entry; an entry is registered here as soon as a mount starts
        /// and stays until its unmount completes, while the tree only shows it once acquisition
        /// succeeds. Every access locks on the dictionary itself.
        /// </summary>
        readonly Dictionary<string, CollectionEntry> _collections;
        /// <summary>
        /// DisposeEvents that arrive while in Disposing wait here and are all completed together
        /// when Final is entered.
        /// </summary>
        protected readonly WaitableEventQueue<WaitableEvent> _disposewaiters;
        readonly Lazy<IAONProtectionService> _protection;
        /// <summary>
        /// Read only when _protection is first evaluated, so SetProtection refuses changes after
        /// that point.
        /// </summary>
        IAONProtectionService _customprotection;
        /// <summary>
        /// Read only by ValidateCertificateManager; when null a DORLERIACertificateManager is built
        /// over Protection.
        /// </summary>
        ICertificateManager _givencertificatemanager;
        readonly Lazy<ICertificateManager> _certificatemanager;
        readonly Lazy<IManifestCache> _manifestcache;
        IRepositoryLocator _defaultrepository;
        ISecurityContext _defaultsecurity;
        readonly Lazy<ITrustMonitor> _trust;
        ITrustMonitor _giventrust;
        /// <summary>
        /// Null until a default-document collection mounts or an application with a main content
        /// URI is installed.
        /// </summary>
        string[] _defaultdocument;
        readonly Lazy<IRepositoryMonitor> _repositorymonitor;
        /// <summary>
        /// Guarded by _notifylock; TriggerChangeNotify copies it under the lock and invokes the
        /// copy outside it.
        /// </summary>
        NamespaceEventHandler _notifyhandlers;
        readonly object _notifylock = new object();
        
        /// <summary>
        /// Set by ApplicationInstall and cleared by ApplicationDeactivate, both reached from
        /// ProcessApplicationActivate on the event loop.
        /// </summary>
        public ICollectionManagerEntry ActiveApplication { get; private set; }

        public ICertificateManager Certificates
        {
            // The first read creates the manager, after which the setter throws.
            get => _certificatemanager.Value;
            set => SetCertificateManager(value);
        }

        public ISecurityContext DefaultSecurity
        {
            get => _defaultsecurity;
            set => SetDefaultSecurity(value);
        }

        /// <summary>
        /// Falls back to "anonymous" when there is no default security or its user name is null.
        /// </summary>
        public string DefaultUserName => DefaultSecurity?.UserName ?? "anonymous";
        public string[] DefaultDocument => _defaultdocument;
        public string DefaultContainerDirectory { get; set; }

        public IRepositoryLocator DefaultRepository
        {
            get => _defaultrepository;
            set => SetDefaultRepository(value);
        }

        /// <summary>
        /// A copy taken under the registry lock, so callers can enumerate while mounts change the
        /// dictionary.
        /// </summary>
        public IEnumerable<ICollectionManagerEntry> Entries => GetEntries();
        public bool IsAutoLoginEnabled { get; set; }
        internal LockManager LM { get; }
        public IManifestCache ManifestCache => _manifestcache.Value;
        public virtual IMessageSpooler Messages => null;
        public IAONProtectionService Protection
        {
            get => _protection.Value;
            set => SetProtection(value);
        }

        public IRepositoryMonitor Repositories => _repositorymonitor.Value;
        public ITrustMonitor Trust
        {
            get => _trust.Value;
            set => SetTrust(value);
        }
        
        /// <summary>
        /// Set at the start of Dispose, before the DisposeEvent is even queued.
        /// </summary>
        public bool WasDisposed { get; protected set; }

        public event NamespaceEventHandler CollectionChanged
        {
            add { lock (_notifylock) { _notifyhandlers += value; } }
            remove { lock (_notifylock) { _notifyhandlers -= value; } }
        }

        /// <summary>
        /// Only creates the lazies and registrations; no service is built and no state change
        /// happens until first use or the first event.
        /// </summary>
        public CollectionManager() : base()
        {
            _tree = new Common.Tree<CollectionEntry>();
            _collections = new Dictionary<string, CollectionEntry>();
            _disposewaiters = new WaitableEventQueue<WaitableEvent>();
            _manifestcache = new Lazy<IManifestCache>(ValidateManifestCache);
            _certificatemanager = new Lazy<ICertificateManager>(ValidateCertificateManager);
            _repositorymonitor = new Lazy<IRepositoryMonitor>(ValidateRepositoryMonitor);
            _protection = new Lazy<IAONProtectionService>(ValidateProtection);
            _trust = new Lazy<ITrustMonitor>(ValidateTrust);

            LM = new LockManager(this);
            IsAutoLoginEnabled = true;
            // Makes this manager available to the cryptogram cache for TryDecrypt; OnEnterFinal
            // makes the same call with true.
            DORLERIACryptogramCache.RegisterHandler(this, false);

            // Each event type maps to exactly one handler, which the base class invokes on the
            // event loop.
            AddHandler<MountEvent>(ProcessMount);
            AddHandler<MountCompletedEvent>(ProcessMountCompleted);
            AddHandler<DefaultSecurityEvent>(ProcessDefaultSecurity);
            AddHandler<MountTableInstallEvent>(ProcessMountTableInstall);
            AddHandler<ApplicationActivateEvent>(ProcessApplicationActivate);
            AddHandler<UnMountCompletedEvent>(ProcessUnMountCompleted);
            AddHandler<DisposeCompletedEvent>(ProcessDisposeCompleted);
            AddHandler<ManifestReadEvent>(ProcessManifestRead);
            AddHandler<NotifyChangeEvent>(ProcessNotifyChange);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        /// <summary>
        /// Each trace property checks its flag on every access, so tracing can be switched while
        /// the manager runs.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceVerboseTraceFlag));
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceStateTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceEventsTraceFlag));
        protected bool ShowValidation => Verbose;
        protected bool ShowMount => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceMountTraceFlag));
        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceIOTraceFlag));
        protected bool ShowChangeNotify => ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceChangeNotifyTraceFlag));
        protected bool ShowSecurity => ClassTrace.IsTraceEnabled(typeof(DORLERIASecurityTraceFlag));

        /// <summary>
        /// Throws ApplicationException with a generic message when none is given; used for internal
        /// preconditions.
        /// </summary>
        protected void Check(bool condition, string message = null)
        { if (!condition) throw new ApplicationException(message ?? 
                "M4337-58: collection manager check."); }
        /// <summary>
        /// Logs at error severity only when the condition is true.
        /// </summary>
        protected void Error(bool condition, string message, params object[] data)
        { Trace(condition, LogSeverity.error, message, data); }
        #region validation

        /// <summary>
        /// Uses the instance given through the Protection setter, otherwise a new
        /// PfxProtectionService.
        /// </summary>
        protected virtual IAONProtectionService ValidateProtection()
        {
            // CREATE
            IAONProtectionService pservice = _customprotection ?? 
                new PfxProtectionService();
            
            // DONE
            Trace(ShowValidation, "M4504-07: using protection-service [" + pservice + "].");
            return pservice;
        }

        /// <summary>
        /// Protection is read only when no manager was given, because ?? short-circuits; in that
        /// case creating certificates also fixes Protection and its setter then throws.
        /// </summary>
        ICertificateManager ValidateCertificateManager()
        {
            // CREATE
            ICertificateManager cmanager = _givencertificatemanager ?? 
                new DORLERIACertificateManager(Protection);
            
            // DONE
            Trace(ShowValidation, "M4504-05: using certificate-manager [" + cmanager + "].");
            return cmanager;
        }

        /// <summary>
        /// The cache is given this manager as a source and a publication-cache source registered
        /// with the path element "~".
        /// </summary>
        IManifestCache ValidateManifestCache()
        {
            // CREATE
            DORLERIAManifestCache cache = new DORLERIAManifestCache(this);
            cache.RegisterSource(this);
            cache.RegisterSource(new PublicationCacheManifestSource(cache), new[] { "~" });
            
            // DONE
            Trace(ShowValidation, "M4504-06: using manifest-cache [" + cache + "].");
            return cache;
        }

        /// <summary>
        /// A trust monitor given through the Trust setter wins over the default one.
        /// </summary>
        ITrustMonitor ValidateTrust()
        {
            return _giventrust ?? new Security.Trust.DORLERIATrustMonitor(this);
        }

        IRepositoryMonitor ValidateRepositoryMonitor()
        { return new RepositoryMonitor(this); }

        /// <summary>
        /// Null parameters or a null repository list pass; otherwise every repository must be
        /// remote, and an empty list passes because All is true on no elements.
        /// </summary>
        void CheckMountParameters(CollectionMountParameters p)
        {
            if (p != null)
            {
                var re = p.Repositories;
                if (re != null) Check(re.All(RepositoryUriValidator.IsRemoteRepository), 
                        "E4530-01: remote repository required.");
            }
        }
        #endregion
        #region setup
        /// <summary>
        /// WasDisposed is set first. Outside event processing the caller blocks until the
        /// DisposeEvent completes, which only happens on reaching Final after all collections are
        /// unmounted; inside processing the event is just queued, since waiting there would hold
        /// the loop that has to handle it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            WasDisposed = true;
            if (!IsProcessing) QueueEvent(new DisposeEvent()).Wait();
            else QueueEvent(new DisposeEvent());
        }

        /// <summary>
        /// The subclass hook is asked first; otherwise the manager returns itself when it
        /// implements the requested type, for example ICollectionManager, and null otherwise.
        /// </summary>
        public object GetService(Type stype)
        { return OnGetService(stype) ?? (stype.IsAssignableFrom(GetType()) ? this : null); }

        protected virtual object OnGetService(Type stype)
        { return null; }

        #endregion
        #region operations

        /// <summary>
        /// Missing repository or actor default to the manager's current defaults at the time of the
        /// call.
        /// </summary>
        public IGroupSecurityMapper GetGroupMapper(string groupuri,
            IRepositoryLocator repository = null, ISecurityContext actor = null)
        {
            return new DORLERIAGroupSecurityMapper(this, groupuri, repository ?? DefaultRepository,
                actor ?? DefaultSecurity);
        }

        /// <summary>
        /// Parameters are checked on the calling thread, so a non-remote repository throws here
        /// instead of faulting the task. The task completes only after MountCompletedEvent is
        /// handled and OnMountCompleted has run.
        /// </summary>
        public Task<ICollectionManagerEntry> Mount(string colluri, CollectionMountParameters parameters = null)
        {
            CheckMountParameters(parameters);
            var ev = QueueEvent(new MountEvent(colluri, parameters));
            return ev.Task;
        }

        /// <summary>
        /// The task completes with one result per record; record failures are reported in the
        /// results, not as a faulted task.
        /// </summary>
        public Task<MountTableResult[]> Mount(MountTable[] tables)
        {
            var ev = QueueEvent(new MountTableInstallEvent(tables));
            return ev.Task;
        }

        /// <summary>
        /// A copy taken under the tree lock.
        /// </summary>
        public IEnumerable<ICollectionManagerEntry> GetCollections()
        { lock (_tree) return _tree.All().ToList(); }

        /// <summary>
        /// Finds the deepest tree node along the path and asks its entry for the rest of the path.
        /// Example: path ["a","b","c.txt"] with an entry at ["a","b"] asks that entry's file system
        /// for ["c.txt"]. The container is set even when the node holds no entry, so it can be
        /// null.
        /// </summary>
        public Change GetStats(out ICollectionManagerEntry container, IEnumerable<string> path = null)
        {
            // CHECK
            Change change = null;
            path = path ?? new string[0];
            container = null;

            // EXECUTE
            TreeResult<CollectionEntry> childresult;
            lock (_tree)
            {
                // The lock covers only the lookup; file-system calls run outside it.
                childresult = _tree.GetResultsAlong(path).LastOrDefault();
            }

            // EVALUATE
            if (childresult != null)
            {
                path = path.Skip(childresult.Path.Length);
                switch (container = childresult.Value)
                {
                    case ICollectionManagerEntry centry:
                        switch (centry)
                        {
                            // The file-system case comes first, so any entry with an FS is read
                            // through it even if it is also a single-file or resource entry.
                            case var fmanager when fmanager.FS != null:
                                change = fmanager.FS.IO.GetStats(path);
                                break;

                            case SingleFileCollectionEntry fentry:
                                // A single-file entry answers with the first element of its change
                                // set whatever path remains.
                                change = fentry.GetChangeSet().Elements.First();
                                break;

                            case ResourceAssemblyCollectionEntry sentry:
                                change = sentry.GetStats(path);
                                break;

                            default:
                                throw new NotSupportedException(
                                    $"E4339-18: container [{container}] did not have a file-system.");
                        }
                        break;

                    default:
                        // A node without an entry only yields stats when the path ends exactly on
                        // it: a root-kind directory named after its last segment, or "$" when that
                        // path is empty. A deeper path returns null.
                        if (path.Count() == 0)
                        {
                            path = new[] { childresult.Path.LastOrDefault() ?? "$" };
                            change = ChangeSetFactory.Change(path, Template.root);
                        }
                        break;

                }
            }

            // CHECK
            return change;
        }

        /// <summary>
        /// Blocks on the task, which OpenFile always returns already completed.
        /// </summary>
        public Stream OpenRead(IEnumerable<string> path = null) => OpenFile(path).Result;

        /// <summary>
        /// A missing or invisible object is allowed only when the open mode creates a new file and
        /// some node was found; an existing object must be able to hold content, so a directory
        /// fails.
        /// </summary>
        public Task<Stream> OpenFile(IEnumerable<string> path, FileOpenParameters parameters = null)
        {
            // CHECK
            parameters = parameters ?? new FileOpenParameters();
            var stats = GetStats(out var container, path);
            if (!(stats?.Kind.IsUserVisible() ?? false))
            {
                if(!parameters.Mode.ShouldCreateNewFile())
                    throw new FileNotFoundException("E4344-12: file not found.");
                if(container == null)
                    throw new DirectoryNotFoundException("E4613-04: collection unavailable.");
            }
            else
            {
                if (!stats.Kind.CanHaveContent())
                    throw new FileNotFoundException("E4344-13: object has no content.");
            }

            // CREATE
            var npath = path.Skip(container.PresentationPath.Length).ToPath();
            Trace(ShowIO, $"M4607-11: open file {path.ToRootedPath().Quote()} ...", 
                parameters.ToDebugString());
            var fstream = container.FS.OpenFile(npath, parameters.Mode, parameters.Access);
            return Task.FromResult(fstream);
        }

        public ICollectionManagerEntry OpenCollectionURI(string colluri)
        { return GetEntry(colluri); }

        /// <summary>
        /// With ancestor the deepest mounted entry along the path is returned, skipping
        /// intermediate null nodes; otherwise only an entry exactly at the path.
        /// </summary>
        public ICollectionManagerEntry OpenCollection(IEnumerable<string> path, bool ancestor = false)
        {
            ICollectionManagerEntry fentry;
            lock (_tree)
            {
                if (ancestor) fentry =
                        _tree.AllAlong(path)
                        .Select(t => t.Value)
                        .OfType<CollectionEntry>()
                        .LastOrDefault();
                else fentry = _tree.Get(path);
            }
            return fentry;
        }

        public Task<bool> UnMount(string filename)
            => UnMount(PathBuilder.Parse(filename));

        /// <summary>
        /// Returns false when nothing is mounted at the path. The node is removed from the tree
        /// under the lock before unmounting starts, so reads stop seeing the collection at once.
        /// </summary>
        public async Task<bool> UnMount(IEnumerable<string> path)
        {          
            // CHECK
            var result = false;
            CollectionEntry unmount = null;

            // UNREGISTER
            lock (_tree)
            {
                var entry = _tree.Get(path);
                if (entry != null)
                {
                    unmount = entry;
                    Trace(Verbose, $"M4521-09: unmount {entry.FileName.Quote()} ...");
                    _tree.Remove(entry.PresentationPath);
                    result = true;
                }
            }
            if(result) result = await UnMount((ICollectionManagerEntry)unmount);

            return result;
        }

        /// <summary>
        /// Entries not found in the registry are skipped, and the result is true in every case.
        /// </summary>
        public async Task<bool> UnMount(ICollectionManagerEntry argument)
        {
            // CHECK
            if (argument is CollectionEntry entry && 
                IsValidEntry(entry))
            {
                // FIRST
                OnUnMountBefore(entry);

                // UNREGISTER
                await entry.UnMount().ContinueWith((t) =>
                        CollectionUnMounted(t, entry)).Unwrap();
            }
            return true;
        }
        #endregion
        #region implementation

        ISecurityContext ICollectionFactory.GetDefaultSecurityContext(CollectionEntry entry)
        { return DefaultSecurity; }

        IFileSystemProjector ICollectionFactory.CreateFileSystem(CollectionEntry entry)
        { return new CollectionFactory(this).CreateFileSystem(entry); }

        /// <summary>
        /// The manifest cache under the collection is invalidated before handlers run, so they read
        /// fresh data; the change set is only re-rooted at the presentation path if a handler is
        /// attached.
        /// </summary>
        void ICollectionPresenter.NotifyChange(CollectionEntry entry, ChangeSet cset)
        {
            ManifestCache.Invalidate(entry.PresentationPath, true);
            TriggerChangeNotify(entry, NamespaceEventCode.Inserted,
                    () => cset.PrependPath(entry.PresentationPath));
            QueueEvent(new NotifyChangeEvent(entry));
        }

        public event ClientStatusEventHandler ClientStatusReported;
        void ICollectionManagerClients.Dispatch(ClientStatusEventArgs args)
        {
            Trace(Verbose, $"M4579-02: collection manager client reported [{args.StatusCode}] ...");
            ClientStatusReported?.Invoke(this, args);
        }

        /// <summary>
        /// One collection's share of a split change set.
        /// </summary>
        class PartialWrite
        {
            public CollectionEntry Entry;
            public ChangeSet ChangeSet;
        }

        // split change-set 
        List<PartialWrite> WriteSplit(ChangeSet cset)
        {
            // split
            var writes = new List<PartialWrite>();
            lock (_tree)
            {
                cset.Filter(f =>
                {
                    // this works, but the changes could still not be distinct and may have no
                    // definitive end-points in filesystem projectors - an end-point could itself
                    // be the root of another projection
                    var result = true;
                    // Elements whose path is exactly a mounted entry go into a change set of their
                    // own for that entry, with the original header; the lambda returns false for
                    // these and true for the rest.
                    var entry = _tree.Get(f.Path);
                    if (entry != null)
                    {
                        Check(entry.IsWritable, $"E5015-04: collection {entry.FileName.Quote()} is read-only.");
                        var ncset = cset.CloneHeader().WithElements(f.Change.Elements);
                        writes.Add(new PartialWrite { Entry = entry, ChangeSet = ncset });
                        result = false;
                    }
                    else
                    {
                        // An unmatched element passes only if it is a container with mounted nodes
                        // below it, such as an intermediate folder.
                        if (!f.Change.Kind.IsContainer() ||
                            !_tree.Children(f.Path).Any())
                        {
                            throw new FileNotFoundException("E4520-19: workspace did not find a" +
                                $" writable destination for {f.Path.ToPath().Quote()}.");
                        }
                    }
                    return result;
                }, false);
            }
            return writes;
        }

        /// <summary>
        /// Paths in the result are prefixed with the presentation path, so they are absolute in
        /// this namespace again.
        /// </summary>
        ChangeSet WriteApply(PartialWrite write, WriteOptions options)
        {
            var entry = write.Entry;
            var result = entry
                .FS.IO.Write(write.ChangeSet, options)
                .PrependPath(entry.PresentationPath);
            return result;
        }

        /// <summary>
        /// Collections are written one after another in split order; an exception in one stops the
        /// later ones while earlier writes stay done. The results are merged under a clone of the
        /// input header.
        /// </summary>
        public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
        {
            // CREATE
            var splits = WriteSplit(cset);
            var result = splits
                .Select(s=>WriteApply(s, options)).ToList();

            // CONSOLIDATE
            var nchange = cset.CloneHeader();
            nchange.WithElements(result.SelectMany(e => e.Elements));
            Trace(ShowIO, "M4520-18: change-set write result:", nchange.ToDebugString());
            return nchange;
        }

        // read-from-tree read implementation
        public ChangeSet Read(ReadOptions query = null)
        {
            // CHECK
            query = query ?? new ReadOptions();

            // EXTRACT
            ChangeSet result;
            Func<ChangeSet> method;
            lock (_tree)
            {
                // The deepest node with an entry wins: its entry is read with the path made
                // relative. Only when none exists and some node lies at or under the path is a
                // synthetic listing built; otherwise the result is an empty change set.
                var cresult = _tree.GetResultsAlong(query.Path)
                    .Where(e=>e.Value != null).LastOrDefault();
                if (cresult != null)
                    method = () => ReadCollectionEntry(cresult.Path, query, cresult.Value);
                else if (_tree.AllResults(query.Path).Any())
                        method = () => ReadCollectionListing(query.Path, query);
                else method = () => ChangeSetFactory.CreateChangeSet();
            }

            // EXECUTE
            result = method();
            Trace(ShowIO, $"R4337-19: change-set read " +
                $"{query.Path.ToRootedPath().Quote()}:",
                query.ToDebugString(),
                result.ToDebugString());
            return result;
        }

        /// <summary>
        /// Runs through the event queue so manifest reads are ordered with mount handling; it asks
        /// for the node itself plus one level below.
        /// </summary>
        async Task<ChangeSet> IManifestSource.ReadChangeSet(string[] path)
        {
            var options = new ReadOptions(path)
            {
                MaximumDepth = 1,
                IncludeSelf = true
        };
            return await QueueEvent(new ManifestReadEvent(options)).Task;
        }

        /// <summary>
        /// OpenRead finishes synchronously, so the task is already complete.
        /// </summary>
        Task<Stream> IManifestSource.ReadContent(IEnumerable<string> argument)
        {
            return Task.FromResult(OpenRead(argument));
        }

        #endregion
        #region statemachine

        /// <summary>
        /// The base handles the change first; Disposing and Final then start cleanup or release
        /// waiters.
        /// </summary>
        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            base.OnEnterState(snew);
            switch (snew)
            {
                case Disposing d: OnEnterDisposing(); break;
                case Final f: OnEnterFinal(); break;
            }
        }

        /// <summary>
        /// Cleanup runs off the loop, and DisposeCompletedEvent is queued whether cleanup succeeded
        /// or failed, since the continuation has no condition.
        /// </summary>
        protected virtual void OnEnterDisposing()
        {
            CleanupWork().ContinueWith(_ => QueueEvent(new DisposeCompletedEvent()));
        }

        /// <summary>
        /// Completes every DisposeEvent held since Disposing was entered, releasing the callers
        /// blocked in Dispose.
        /// </summary>
        protected virtual void OnEnterFinal()
        {
            // unregister
            DORLERIA.Security.DORLERIACryptogramCache.RegisterHandler(this, true);
            _disposewaiters.Complete(null, null);
        }

        #region states

        protected class Ready : StateBase { public Ready() : base() { } }
        protected class Disposing : StateBase { public Disposing() : base() { } }

        #endregion
        #region events

        /// <summary>
        /// Result is set by MountComplete only when acquisition succeeded.
        /// </summary>
        protected class MountEvent : WaitableEventTask<ICollectionManagerEntry>
        {
            public string CollectionURI { get; }

            public CollectionMountParameters Parameters { get; }

            public MountEvent(string colluri, CollectionMountParameters parameters)
            {
                CollectionURI = colluri;
                Parameters = parameters;
            }

            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// Carries the original mount event back to the loop with any acquisition error.
        /// </summary>
        protected class MountCompletedEvent : EventBase
        {
            public readonly MountEvent Trigger;
            public readonly Exception Exception;
            public MountCompletedEvent(MountEvent e, Exception exception)
                : base() { Trigger = e; Exception = exception; }
        }

        /// <summary>
        /// Awaited by CollectionUnMounted; its handler completes it off the loop.
        /// </summary>
        class UnMountCompletedEvent : StatefulObject.WaitableEventTaskBase<bool>
        {
            public CollectionEntry Entry { get; }
            public UnMountCompletedEvent(CollectionEntry entry, Exception error)
                : base() { Entry = entry; }
        }

        protected class DefaultSecurityEvent : EventBase { public DefaultSecurityEvent() : base() { } }
        protected class MountTableInstallEvent : WaitableEventTaskBase<MountTable[], MountTableResult[]>
        {
            public MountTableInstallEvent(MountTable[] tables) : base(tables) { }

            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// Result is set by ProcessManifestRead from Read.
        /// </summary>
        protected class ManifestReadEvent : StatefulObject.WaitableEventTaskBase<ChangeSet>
        {
            public ReadOptions Options { get; }
            public ManifestReadEvent(ReadOptions options) : base() { Options = options; }
        }

        /// <summary>
        /// The workspace URI is used as a tree path and passed to OpenCollection.
        /// </summary>
        protected class ApplicationActivateEvent : WaitableEventTask<int>
        {
            public string[] WorkspaceURI { get; }
            public ApplicationActivateEvent(string[] workspaceuri) : base() { WorkspaceURI = workspaceuri; }
        }

        class NotifyChangeEvent : StatefulObject.EventBase
        {
            public CollectionEntry Entry { get; }
            public NotifyChangeEvent(CollectionEntry entry) : base() { Entry = entry; }
        }

        protected class DisposeEvent : WaitableEventBase { public DisposeEvent() : base() { } }
        protected class DisposeCompletedEvent : EventBase { public DisposeCompletedEvent() : base() { } }

        #endregion
        #region logic

        /// <summary>
        /// Leaves Initial for Ready; every other state is kept, so only the first mount or manifest
        /// read changes it.
        /// </summary>
        void InitializeIf()
        {
            if(State is Initial)
                SetState(new Ready());
        }

        void ProcessDefaultSecurity(DefaultSecurityEvent e)
        {
            OnDefaultSecurityChanged();
        }

        /// <summary>
        /// In Ready the entry is found or created and acquisition starts; the event is completed
        /// later through AcquireCompleted, MountComplete and ProcessMountCompleted. It is completed
        /// here only when mounting never started, carrying the error from a wrong state or a
        /// failing lookup.
        /// </summary>
        void ProcessMount(MountEvent e)
        {
            CollectionEntry entry;

            // EXECUTE
            Exception error = null;
            var dowork = false;
            try
            {
                InitializeIf();
                switch (State)
                {
                    case Ready _:

                        // FILL
                        // first try to normalize to current prefix settings, otherwise
                        // the given form is equivalant to the scheme and body parts
                        entry = GetEntry(e.CollectionURI, createif: true);
                        entry = entry.WithParameters(e.Parameters);
                        // AcquireCompleted throws on failure, which faults its task; MountComplete
                        // then receives that task's AggregateException and passes it on.
                        entry.AcquireAsync(true).ContinueWith(t => AcquireCompleted(entry, t))
                            .ContinueWith(t => MountComplete(entry, e, t.Exception));
                        dowork = true;
                        break;

                    default:
                        throw new InvalidOperationException($"E4337-03: cannot" +
                                $" mount in state [{State}].");
                }
            }
            catch (Exception ex)
            {
                Warning(true, $"W4476-07: collection {e.CollectionURI.Quote()} mount operation failed:", ex);
                error = ex;
            }

            // COMPLETE
            if(!dowork) e.Complete(error);
        }

        /// <summary>
        /// On success the default document is set on the loop, and OnMountCompleted runs on the
        /// thread pool because it checks it is outside event processing; the mount task then
        /// completes with that hook's exception, if any.
        /// </summary>
        void ProcessMountCompleted(MountCompletedEvent e)
        {
            var entry = e.Trigger.Result;
            if (entry != null)
            {
                if (entry.IsDefaultDocument)
                {
                    Trace(true, $"U4361-01: using default-document " +
                        $"{entry.PresentationPath.ToRootedPath().Quote()}.");
                    SetDefaultDocument(entry.PresentationPath);
                }

                Task.Factory.StartNew(() => OnMountCompleted(entry))
                    .ContinueWith(t => e.Trigger.Complete(t.Exception));
            }
            else e.Trigger.Complete(e.Exception ?? throw new ApplicationException("E4578-03: unspecified error."));
        }

        /// <summary>
        /// The handler returns at the first await, which lets the loop go on to handle the
        /// MountEvents each record queues; the install event is completed later by
        /// MountTableInstallation.
        /// </summary>
        async void ProcessMountTableInstall(MountTableInstallEvent e)
        {
            await MountTableInstallation(e);
        }

        /// <summary>
        /// Deactivating first keeps ApplicationInstall's check for no active application; a path
        /// with no entry leaves no application active.
        /// </summary>
        void ProcessApplicationActivate(ApplicationActivateEvent e)
        {
            Exception error = null;
            try
            {
                ApplicationDeactivate();
                var wentry = OpenCollection(e.WorkspaceURI);
                if (wentry != null)
                    ApplicationInstall(wentry);
            }
            catch (Exception ex)
            { error = ex; }
            e.Complete(error);
        }

        /// <summary>
        /// Read runs on the loop here, so it sees the tree as mount handling leaves it.
        /// </summary>
        void ProcessManifestRead(ManifestReadEvent e)
        {
            Exception error = null;
            try
            {
                InitializeIf();
                e.Result = Read(e.Options);
            }
            catch (Exception ex)
            { error = ex; }
            e.Complete(error);
        }

        void ProcessNotifyChange(NotifyChangeEvent e)
        {
        }

        /// <summary>
        /// Tree node and registry key are removed only if they still point to this entry. Example:
        /// if GetEntry replaced an unmounting entry under the same URI, the new entry keeps the key
        /// and this event is reported as unhandled.
        /// </summary>
        void ProcessUnMountCompleted(UnMountCompletedEvent e)
        {
            // CHECK
            var entry = e.Entry;
            var fileurl = entry.CollectionURI;

            // UNREGISTER - guard against re-mounting under the same URI
            lock (_tree) if (_tree.Get(entry.PresentationPath) == entry) _tree.Remove(entry.PresentationPath);
            lock (_collections)
            {
                if (_collections.TryGetValue(fileurl, out var nentry)
                    && entry == nentry)
                    _collections.Remove(fileurl);
                else ReportUnhandledEvent(e);
            }
            // Releases UnMount, which returns only once the entry is unregistered; completed off
            // the event loop so the caller's continuation does not run inside it.
            Task.Factory.StartNew(() => e.Complete());

            // NOTIFY
            ManifestCache.Invalidate(entry.PresentationPath, true);
            Task.Factory.StartNew(() => OnUnMountCompleted(entry))
                .ContinueWith(t => CollectionUnload(t, entry));
        }

        /// <summary>
        /// Ready moves to Disposing, which starts cleanup; a dispose while Disposing waits in the
        /// queue for Final. In any other state the manager goes to Final and the event completes at
        /// once, as it also does when the queue does not take the event.
        /// </summary>
        void ProcessDispose(DisposeEvent e)
        {
            var wait = false;
            if (State is Ready)
                SetState(new Disposing());
            if(State is Disposing)
                wait = _disposewaiters.Enqueue(e);
            else SetState(new Final());

            if (!wait) e.Complete(null);
        }

        /// <summary>
        /// Only expected while Disposing; any other state reports the event as unhandled.
        /// </summary>
        void ProcessDisposeCompleted(DisposeCompletedEvent e)
        {
            if (State is Disposing)
                SetState(new Final());
            else ReportUnhandledEvent(e);
        }

        #endregion
        #region semantics

        /// <summary>
        /// Contexts are compared by reference. A new context is registered with the certificate
        /// manager, which reading Certificates creates, so the Certificates setter throws
        /// afterwards; OnDefaultSecurityChanged runs later on the loop through
        /// DefaultSecurityEvent.
        /// </summary>
        void SetDefaultSecurity(ISecurityContext security)
        {
            var current = _defaultsecurity;
            if (security != current)
            {
                if (current != null)
                {
                    if (security != null)
                        Trace(Verbose, $"W4428-08: changing security {current.UserName.Quote()} -> " +
                            $"{security.UserName.Quote()} ...");
                    else Trace(Verbose, $"M4946-04: closing security {current.UserName.Quote()} ...");
                }
                if (security != null)
                {
                    Certificates?.RegisterContext(security);                    
                    Trace(Verbose || ShowSecurity, LogSeverity.information,
                        $"M4430-06: using security {security.UserName.Quote()}.");
                }
                else Trace(Verbose || ShowSecurity, LogSeverity.information,
                    "M4525-08: using anonymous security.");
                _defaultsecurity = security;
                QueueEvent(new DefaultSecurityEvent());
            }
        }

        /// <summary>
        /// Unlike security, OnDefaultRepositoryChanged runs at once on the setting thread.
        /// </summary>
        void SetDefaultRepository(IRepositoryLocator value)
        {
            var current = _defaultrepository;
            if (current != value)
            {
                _defaultrepository = value;
                if (_defaultrepository != null)
                    Trace(ShowValidation, $"M4813-17: using default repository " +
                            $"{ _defaultrepository.Location}.");
                else Trace(true, $"M4813-18: default repository cleared.");
                OnDefaultRepositoryChanged();
            }
        }

        /// <summary>
        /// The URI is normalized before lookup, so differently written forms of one collection
        /// share a key; a created entry is registered before its mount completes.
        /// </summary>
        CollectionEntry GetEntry(string argumenturi, bool createif = false)
        {
            var uri = CollectionUriValidator.NormalizeCollectionURI(argumenturi);

            CollectionEntry entry;
            var key = uri.ToString();
            lock (_collections)
            {
                // Uses the non-short-circuit &, so TryGetValue always runs and fills entry. A
                // missing key without createif returns null. An entry that unmounts is not
                // mounted again: a new entry takes its place, and its unmount completion leaves
                // the new one registered.
                if ((!_collections.TryGetValue(key, out entry) || entry.IsUnMounting) & createif)
                {
                    entry = new CollectionFactory(this)
                        .CreateCollectionEntry(this, uri);
                    _collections[key] = entry;
                }
            }
            return entry;
        }

        IEnumerable<ICollectionManagerEntry> GetEntries()
        { lock (_collections) return _collections.Values.ToList(); }

        /// <summary>
        /// The query path is made relative to the entry. Example: query ["a","b","c"] with an entry
        /// at ["a"] reads ["b","c"].
        /// </summary>
        ChangeSet ReadCollectionEntry(
            string[] path, ReadOptions query, CollectionEntry entry)
        {
            query = new ReadOptions(query, query.Path.Skip(path.Count()));
            ChangeSet cset;
            switch (entry)
            {
                case var filescontainer when filescontainer.FS != null: 
                    cset = filescontainer.FS.IO.Read(query);
                    break;

                case SingleFileCollectionEntry fentry:
                    cset = fentry.GetChangeSet();
                    break;

                default: throw new NotSupportedException(
                    $"E4339-17: collection entry [{entry}]" +
                        $" does not have a file-system.");
            }
            return cset;
        }

        /// <summary>
        /// Lists only the immediate child nodes of an intermediate path. With IncludeSelf a "$"
        /// root is added, the children go under it and one level of depth is used: MaximumDepth 1
        /// still lists children (depth 0), MaximumDepth 0 gives only the root. Without MaximumDepth
        /// the depth is unlimited, but still only one level is listed.
        /// </summary>
        ChangeSet ReadCollectionListing(
            string[] path, ReadOptions query)
        {
            // CREATE
            Change change;
            ChangeSet result = ChangeSetFactory.CreateChangeSet();
            var wcontainer = (IChangeContainer)result;

            // SELF
            var depth = query.MaximumDepth ?? int.MaxValue;
            if (query.IncludeSelf)
            {
                change = ChangeSetFactory.Directory("$",
                        default(DateTime?)).WithKind(Template.root);
                result.AddElement(change);
                wcontainer = change;
                depth--;
            }

            if (0 <= depth)
            {
                TreeResult<CollectionEntry>[] children;
                lock (_tree)
                    children = _tree.Children(path).ToArray();

                foreach (var second in children)
                {
                    switch (second.Value)
                    {
                        // Hidden collections are left out; mounted ones are root-kind directories
                        // authored by the entry's user with the entry as UserData.
                        case var centry when centry != null:
                            if (!centry.IsHidden)
                            {
                                change = ChangeSetFactory.Directory(
                                    second.Path.Last(), default(DateTime?))
                                    .WithAuthor(centry.UserName)
                                    .WithKind(Template.root);
                                change.UserData = centry;
                                wcontainer.AddElement(change);
                            }
                            break;

                        // Nodes without an entry appear as directories by the default user, marked
                        // by UserData "IntermediateFolder".
                        default:
                            change = ChangeSetFactory.Directory(second.Path.Last(),
                                default(DateTime?)).WithAuthor(DefaultUserName).WithKind(Template.root);
                            change.UserData = "IntermediateFolder";
                            wcontainer.AddElement(change);
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Disposal goes to a deferred worker whatever the outcome of the unmount notification
        /// task.
        /// </summary>
        void CollectionUnload(Task task, CollectionEntry entry)
        {
            DeferredCompletionWorker.Instance.QueueWork(() => entry.Dispose());
        }

        /// <summary>
        /// First all collections are hidden so no path resolves to them, then all are disposed at
        /// once. If selecting, hiding or starting disposal throws, an empty task list is returned
        /// so cleanup still reaches DisposeCompletedEvent.
        /// </summary>
        IEnumerable<Task> UnMountCollections()
        {
            // SELECT
            Task[] results;
            try
            {
                // SELECT
                CollectionEntry[] select;
                lock (_collections) select = _collections.Values.ToArray();

                // HIDE - ensure all filesystem loaders are not resolved before other requests interfere.
                // does not destroy loaders per specification.
                Trace(Verbose, $"M4375-24: unmount projections ...");
                foreach (var entry in select)
                {
                    OnUnMountBefore(entry);
                    ProjectorHide(entry);
                }

                // DISPOSE - destroy loaders and wait for completion
                Trace(Verbose, $"M4375-24: unmount collections ...");
                results = select.Select(entry => entry.DisposeAsync()).ToArray();
            }
            catch (Exception ex)
            {
                Warning(true, $"E4375-23: unmounting failed.", ex);
                results = new Task[0];
            }
            return results;
        }

        /// <summary>
        /// An empty path is rejected. A different entry at the path is replaced; the same entry
        /// leaves the tree untouched.
        /// </summary>
        void ProjectorShow(CollectionEntry entry, string[] path)
        {
            Check(path.Length != 0);
            lock (_tree)
            {
                var existing = _tree.Get(path);
                if (existing != entry)
                {
                    if (existing != null)
                        Warning(false, $"M4337-07: replacing {path.ToRootedPath().Quote()}" + 
                            $" [{existing}].");
                    _tree.Set(path, entry);
                    Trace(Verbose, $"M4337-08: mounted [{entry}] at " +
                        $"{path.ToRootedPath().Quote()}.");
                }
            }
        }

        /// <summary>
        /// The node is set to null, not removed, so nodes mounted below it stay reachable; nothing
        /// changes if another entry now holds the path.
        /// </summary>
        bool ProjectorHide(CollectionEntry entry)
        {
            var result = false;
            var path = entry.PresentationPath;
            lock (_tree)
            {
                if (_tree.Get(path) == entry)
                {
                    _tree.Set(path, null);
                    result = true;
                }
            }

            // DONE
            return result;
        }

        void SetDefaultDocument(IEnumerable<string> path)
        {
            _defaultdocument = path.ToArray();
            Trace(Verbose, $"M4424-19: using default document " +
                $"{DefaultDocument.ToRootedPath().Quote()}.");
        }
        #endregion
        #region locking

        /// <summary>
        /// Only Lock creates a lock entry for a path; the other accessors only look it up, so
        /// Unlock on an unknown path does nothing.
        /// </summary>
        public ILockWaiter Lock(IEnumerable<string> path, LockParameters parameters)
        {
            var entry = LM.GetEntry(path, true);
            var waiter = entry.GetWaiter(parameters);
            return waiter;
        }

        public void Unlock(IEnumerable<string> path, string token)
        { LM.GetEntry(path)?.Release(token); }

        public void SetDeleted(IEnumerable<string> path)
        { LM.SetDeleted(path); }

        public ILockEntry GetLockEntry(IEnumerable<string> path)
        { return LM.GetEntry(path); }

        public IEnumerable<ILockEntry> GetLockEntries()
        { return LM.GetAllEntries(); }

        public bool IsLockAcquired(string token)
        { return LM.IsLockAcquired(token); }

        #endregion
        #region notify

        /// <summary>
        /// Invalidates every prefix of the mount path, non-recursively. Example: ["a","b"]
        /// invalidates ["a","b"], ["a"] and [].
        /// </summary>
        protected virtual void OnMountCompleted(ICollectionManagerEntry entry)
        {
            Check(!IsProcessing);

            // NOTIFY - invalidate the mount path and all of its ancestors
            var lev = entry.PresentationPath.Length;
            for (; 0 <= lev; lev--)
                ManifestCache.Invalidate(entry.PresentationPath.Take(lev), false);

            // TRIGGER
            TriggerChangeNotify(entry, NamespaceEventCode.CollectionMounted);
        }

        protected virtual void OnUnMountBefore(ICollectionManagerEntry entry) { }
        /// <summary>
        /// Only the parent is invalidated. Example: ["a","b"] invalidates ["a"].
        /// </summary>
        protected virtual void OnUnMountCompleted(ICollectionManagerEntry entry)
        {
            Check(!IsProcessing);

            // NOTIFY - invalidate the parent of the mount path
            ManifestCache.Invalidate(entry.PresentationPath.Reverse().Skip(1).Reverse(), false);

            // TRIGGER
            TriggerChangeNotify(entry, NamespaceEventCode.CollectionUnMounted);
        }

        protected virtual void OnDefaultSecurityChanged() { }
        protected virtual void OnDefaultRepositoryChanged() { }

        /// <summary>
        /// With no handler or no entry nothing happens, and getcset is never called. Handlers run
        /// synchronously on the calling thread, outside the lock.
        /// </summary>
        protected void TriggerChangeNotify(ICollectionManagerEntry entry,
            NamespaceEventCode code, Func<ChangeSet> getcset = null)
        {
            NamespaceEventHandler handler;
            lock (_notifylock) handler = _notifyhandlers;
            if (handler != null && entry != null)
            {
                NamespaceEventArgs args;
                if (getcset != null)
                {
                    var cset = getcset();
                    // The notification path is the common prefix of all paths in the change set.
                    args = new NamespaceEventArgs(code, cset, cset.GetCommonPrefixPath());
                }
                else
                {
                    var path = entry.PresentationPath.GetContainerPathElements(1);
                    args = new NamespaceEventArgs(code, path, default(Change), default(AttributeName));
                }

                Trace(ShowChangeNotify, $"M4977-03: notify {entry.FileName.Quote()}:",
                    args.GetNotificationPath().ToSeparatorList("\n"));
                handler(this, args);
            }
        }
        #endregion
        #region worker


        /// <summary>
        /// Always queues MountCompletedEvent, so the handler on the loop decides how the mount task
        /// ends.
        /// </summary>
        void MountComplete(CollectionEntry entry, MountEvent e, Exception error)
        {
            if (error == null) e.Result = entry;
            QueueEvent(new MountCompletedEvent(e, error));
        }

        /// <summary>
        /// After pruning, FileNotFoundException and ProtectionKeyUnavailableException are rethrown
        /// as they are; any other error is wrapped in CollectionMountException naming the URI and,
        /// if known, the master repository location.
        /// </summary>
        CollectionEntry AcquireCompleted(CollectionEntry entry,
            Task<IFileSystemProjector> task)
        {
            // RAISE EXCEPTION
            Exception exception = task.Exception;
            if (exception != null)
            {
                exception = exception.PruneToSignificant();
                switch (exception)
                {
                    case var fe when fe is FileNotFoundException: throw fe.PreserveStackTrace();
                    case var pe when pe is ProtectionKeyUnavailableException: throw pe.PreserveStackTrace();
                }
                var master = entry.MasterRepository;
                throw new CollectionMountException($"E4401-01: DORLERIA collection" +
                    $" {entry.CollectionURI.Quote()}" +
                    $"{(master != null ? " at " + master.Location.Quote() : "")}" +
                    $" acquisition failed.", exception);
            }

            // DONE
            ProjectorShow(entry, entry.PresentationPath);
            return entry;
        }

        /// <summary>
        /// Records from all tables are flattened in order and mounted one at a time. Record
        /// failures stay in their results; only other errors fault the event, and Result is never
        /// null.
        /// </summary>
        async Task MountTableInstallation(MountTableInstallEvent e)
        {
            Exception error = null;
            MountTableResult[] results = null;
            var tables = e.Parameters;
            var records = e.Parameters.SelectMany(u => u.Records).ToArray();
            var duration = Stopwatch.StartNew();
            try
            {
                Trace(ShowMount, $"M4956-03: installing mount table with " +
                    $"{records.Length} record(s) ...");
                var rlist = new List<MountTableResult>();
                foreach (var record in records)
                    rlist.Add(await MountRecordInstallation(record));
                results = rlist.ToArray();
            }
            catch (Exception ex)
            {
                Warning(true, $"W4935-08: mount table installation error: {ex.Message}", ex);
                error = ex;
            }
            Trace(ShowMount, $"M4956-04: installed mount table including " +
                $"{records.Length} record(s) in {duration.Elapsed.TotalSeconds:0.000}s.");
            e.Result = results ?? new MountTableResult[0];
            e.Complete(error);
        }

        /// <summary>
        /// Each record becomes a persistent mount under the current default security. On success
        /// MountPath holds the entry's file name; on failure only Error is set.
        /// </summary>
        async Task<MountTableResult> MountRecordInstallation(MountTableRecord record)
        {
            // ITERATION
            Trace(Verbose, $"M4373-20: mount {record.MountPath.Quote()} install record:",
                record.ToDebugString());
            var rresult = new MountTableResult()
            {
                CollectionURI = record.CollectionURI
            };

            // TRY AS COLLECTION - if the uri is a valid collection uri then it results in a mounted
            // collection.
            ICollectionManagerEntry entry;
            CollectionMountParameters mparam;
            try
            {
                mparam = new CollectionMountParameters
                {
                    MountPath = record.MountPath,
                    Security = DefaultSecurity,
                    Repositories = record.Repositories,
                    IsPersistent = true,
                };
                entry = await Mount(record.CollectionURI, mparam);
                rresult.MountPath = entry.FileName;
            }
            catch (Exception ex)
            {
                ex = ex.PruneToSignificant();
                Error(true, $"W4351-09: mount {record.CollectionURI.Quote()} error:", ex);
                rresult.Error = ex;
            }
            return rresult;
        }

        /// <summary>
        /// Awaits the registry update on the loop; the unmount task's exception is handed to the
        /// event.
        /// </summary>
        async Task CollectionUnMounted(Task task, CollectionEntry entry)
        {
            Trace(Verbose, $"M4521-09: unmount collection {entry.FileName.Quote()} ...");
            await QueueEvent(new UnMountCompletedEvent(entry, task.Exception)).Task;
        }

        /// <summary>
        /// Entries already replaced or removed from the registry are not unmounted again.
        /// </summary>
        bool IsValidEntry(CollectionEntry entry)
        {
            lock (_collections) return _collections.ContainsValue(entry);
        }

        /// <summary>
        /// Task.WhenAll faults if any disposal faults; OnEnterDisposing still queues
        /// DisposeCompletedEvent.
        /// </summary>
        async Task CleanupWork()
        {
            // SELECT
            Trace(Verbose, $"M4620-02: collecting object to dispose ...");
            var tasks = CleanupCollectTasks().ToArray();

            // PROCESS - wait for unmount operations
            Trace(Verbose, $"M4620-02: cleanup wait for {tasks.Length} task(s) ...");
            await Task.WhenAll(tasks);
            Trace(Verbose, $"M4620-02: cleanup completed.");
        }

        /// <summary>
        /// Subclasses can add their own cleanup tasks to the unmount tasks.
        /// </summary>
        protected virtual IEnumerable<Task> CleanupCollectTasks()
        { return UnMountCollections(); }

        /// <summary>
        /// The main content URI is appended to the entry's file name to form the default document.
        /// Example: FileName "app" and MainContentURI "index.html" give the parsed path of
        /// "app/index.html".
        /// </summary>
        void ApplicationInstall(ICollectionManagerEntry entry)
        {
            Check(ActiveApplication == null);
            Check(entry.Manifest != null);
            var manifest = entry.Manifest;
            var maincontenturi = manifest.MainContentURI;
            if (maincontenturi != null)
                SetDefaultDocument(PathBuilder.Parse(entry.FileName + "/" + maincontenturi));
            Trace(Verbose, $"M4424-16: application {manifest.DisplayName.Quote()}" +
                $" version {manifest.GetPropertyText("Version")} activated.",
                manifest.ToDebugString());
            ActiveApplication = entry;
        }

        void ApplicationDeactivate()
        {
            var current = ActiveApplication;
            if (current != null)
            {
                ActiveApplication = null;
            }
        }

        /// <summary>
        /// Returns null when there is no default security; the result is logged as a warning only
        /// when null.
        /// </summary>
        async Task<IPublicationProtection> ICryptogramHandler.TryDecrypt(CryptogramSource source)
        {
            IPublicationProtection result = null;
            var security = DefaultSecurity;
            if (security != null)
            {
                result = DORLERIASecurityOperations.CreatePublicationProtection(DefaultSecurity);
                await result.Pull(source);
            }
            Trace(result == null,
                result == null ? LogSeverity.warning : LogSeverity.information,
                $"R5000-03: @TryDecrypt {source.ContentKey.To20String()}" +
                $" -> {(result?.IsAvailable == true ? "available" : "not available")}");
            return result;
        }

        #endregion
        #region set properties
        /// <summary>
        /// Each setter only stores the value for its lazy to read, and throws once that lazy has
        /// been evaluated, because a later value would never be used.
        /// </summary>
        private void SetCertificateManager(ICertificateManager value)
        {
            if (_certificatemanager.IsValueCreated)
                throw new InvalidOperationException("E4504-04: certificate manager already created.");
            _givencertificatemanager = value;
        }

        private void SetProtection(IAONProtectionService value)
        {
            if (_protection.IsValueCreated)
                throw new InvalidOperationException("E4503-07: protection was already evaluated.");
            _customprotection = value;
        }

        private void SetTrust(ITrustMonitor value)
        {
            if (_trust.IsValueCreated)
                throw new InvalidOperationException("E4516-14: trust was already created.");
            _giventrust = value;
        }
        #endregion

        #endregion
    }
}
