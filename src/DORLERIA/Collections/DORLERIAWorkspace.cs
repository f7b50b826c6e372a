using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Inventory;
using DORLERIA.Content;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using Common;
using Common.Stateful;

namespace DORLERIA.Collections
{
    /// <summary>
    /// The managed container class for a collection of all application artifacts (profiles, settings files,
    /// messages, work-spaces) (Also known as the inventory collection).
    /// </summary>
    public class DORLERIAWorkspace 
        : CollectionManager
        , DORLERIA.Interfaces.IWorkspaceServices 
        , IWorkspace 
    {
        /// <summary>
        /// Highest number in the home search order, placing this workspace after any explicitly
        /// prioritised home.
        /// </summary>
        internal const int DefaultHomeSearchPriority = 999;

        internal static readonly string DefaultMountFileName = "mount-default.txt";
        /// <summary>
        /// Paths starting with "@" refer to the inventory collection, the same root
        /// TryOpenInventoryProjector opens.
        /// </summary>
        internal static readonly string DefaultMountTableFileName = "@/mount/mount-table.xml";
        internal static readonly string DefaultRepositorySettingsFileName = "@/mount/repository-preferences.xml";
        internal static readonly string DefaultNotificationsFileName = "@/messages/notifications.xml";
        internal static readonly string DefaultPublicationStoreFileName = "@/messages/publications.xml";

   
        /// <summary>
        /// Lazy so the inventory manager is built only on first access; InvalidateInventory swaps
        /// in a fresh Lazy after each close or unmount.
        /// </summary>
        private Lazy<IInventoryManager> _inventory;
        /// <summary>
        /// Replaced together with _inventory, so each inventory instance has its own readiness
        /// task.
        /// </summary>
        private TaskCompletionSource<int> _inventoryready;
        private WaitableEventQueue<CloseEvent> _closewaiters;
        /// <summary>
        /// Set once the first auto-mount is attempted, so later security or repository changes
        /// never trigger a second attempt.
        /// </summary>
        private bool _automountattempted;
        private bool _enableautomount;
        /// <summary>
        /// Keyed by the requested type; guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<Type, object> _extensions;

        /// <summary>
        /// The URI of the running application host that will be notified of the invalidation of the
        /// local web host runtime GUI (for example, invalidating the NavigationFrame).
        /// </summary>
        public string ApplicationHostURI { get; set; }

        /// <summary>
        /// True only when both a default repository and a default security context exist.
        /// </summary>
        public bool CanInventoryBeMounted => GetCanInventoryBeMounted();

        public string DefaultConnectionString { get; set; }

        /// <summary>
        /// Causes the mounting of the inventory collection to be triggered
        /// if it has not already been performed (dealt with in the background).
        /// </summary>
        public bool EnableAutoMount
        {
            get => _enableautomount;
            set => SetEnableAutoMount(value);
        }

        /// <summary>Gets a task that is marked when the inventory is mounted and ready.</summary>
        public Task<int> InventoryReady => _inventoryready.Task;

        /// <summary>Gets a value indicating whether the inventory constituent is mounted and available for use.</summary>
        public bool IsInventoryMounted => Inventory.IsAvailable;

        /// <summary>Gets a value indicating whether the inventory constituent is ready for use.</summary>
        public bool IsInventoryAvailable => _inventoryready.Task.IsCompleted;

        /// <summary>
        /// Provides operations and functions against the inventory collection for an application.
        /// </summary>
        public IInventoryManager Inventory => _inventory.Value;

        /// <summary>
        /// Gets the collection spool for publishing and receiving messages (Notifications).
        /// </summary>
        public override IMessageSpooler Messages
            => GetExtension<IMessageSpooler>(c => new MessageSpooler(c));

        /// <summary>
        /// Qualifier to differentiate multiple containers belonging to the same
        /// authority/securable-object (for example, email accounts). This value is passed
        /// to the Configurations resource.
        /// </summary>
        public string Selector { get; set; }

        /// <summary>
        /// Event that is fired when the inventory <see cref="InventoryStatus"/> changes.
        /// </summary>
        public event InventoryStatusEventHandler InventoryStatusChanged;

        public DORLERIAWorkspace()
        {
            _extensions = new Dictionary<Type, object>();
            _inventoryready = new TaskCompletionSource<int>();
            _closewaiters = new WaitableEventQueue<CloseEvent>();

            // Gives _inventory its first Lazy; cleanup at this point finds nothing created and the
            // ready task from the line above not yet completed, so that task is faulted and
            // replaced.
            InvalidateInventory();

            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<CloseCompleteEvent>(ProcessCloseComplete);
            AddHandler<InventoryReadyEvent>(ProcessInventoryReady);
        }

        protected bool ShowMountTable => Verbose;

        private void CleanupInventory()
        {
            if (_inventory?.IsValueCreated ?? false)
            {
                _inventory.Value.Dispose();
            }
            if (_inventoryready != null && !_inventoryready.Task.IsCompleted)
            {
                _inventoryready.TrySetException(new ObjectDisposedException("inventory"));
            }
        }

        private void InvalidateInventory()
        {
            CleanupInventory();
            Trace(Verbose, "M4935-07: invalidating inventory ...");
            _inventory = new Lazy<IInventoryManager>(ValidateInventory);
            _inventoryready = new TaskCompletionSource<int>();
            // The new inventory (the next user's, after a logout) mounts again by itself.
            _automountattempted = false;
        }

        /// <summary>
        /// Instance member to create an instance of the inventory manager 
        /// for the given <see cref="IWorkspace"/> manager.
        /// </summary>
        private IInventoryManager ValidateInventory()
        {
            Trace(Verbose, "M4841-10: creating inventory manager ...", Log.GetStackTrace());
            return new InventoryManager(this, Selector);
        }

        /// <summary>
        /// Disposal is routed through the close state machine rather than releasing resources
        /// directly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            WasDisposed = true;
            var ce = QueueEvent(new CloseEvent());
            // Waits only when no event is being processed; waiting from inside the event loop
            // would block the loop that completes this close.
            if (IsProcessing == false)
            {
                ce.Wait();
            }
        }

        /// <summary>
        /// A method that creates a workspace URI address by the security authority 
        /// and collection selector.
        /// </summary>
        public static string BuildWorkspaceURI(global::Security.Context.ISecurityContext security, string selector = null)
        {
            // A null selector maps to "0", e.g. user "alice" yields "quasadex:workspace:alice:0".
            selector = selector ?? "0";
            return "quasadex:workspace:" + security.UserName + ":" + selector;
        }

        /// <summary>
        /// Mounts the collection to the default path found in configuration APIs.
        /// </summary>
        /// <returns>A task that represents the asynchronous mount operation.</returns>
        public Task Mount()
            => Inventory.Mount();

        /// <summary>
        /// An instance method for registering security account contexts with inventory collection.
        /// </summary>
        /// <param name="argument">
        /// An instance value for registration. The value must be an instance of an 
        /// <see cref="global::Security.Context.ISecurityContext"/> object.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the registration argument was not accepted.
        /// </exception>
        public async Task Register(object argument)
        {
            var todos = new List<Task>();

            // Fails before the argument is examined, so an unmounted inventory is reported even
            // for a null argument.
            if (TryOpenInventoryProjector() is IFileSystemProjector inventory == false)
            {
                throw new InvalidOperationException("E4378-16: inventory unavailable.");
            }

            switch(argument)
            {
                case null:
                {
                    throw new ArgumentException("E4378-15: registration argument was missing.");
                }
                case global::Security.Context.ISecurityContext security:
                {
                    // Installation runs on a pool thread; its exceptions surface through the
                    // WhenAll await below.
                    todos.Add(Task.Factory.StartNew(() => InstallToInventory(security)));
                    break;
                }
                default:
                {
                    throw new ArgumentException("E4378-15: registration argument [" + argument.GetType().FullName + "] was not accepted.");
                }
            }
            await Task.WhenAll(todos.ToArray());
        }

        /// <summary>
        /// Gets a cached additive extension in the workspace. Optionally, you can 
        /// specify the factory delegate to create the extension upon need.
        /// </summary>
        /// <typeparam name="T">The cast type of the additive extension.</typeparam>
        /// <param name="factory">
        /// An optional factory delegate to create the extension when need (will only be called once).
        /// </param>
        public T GetExtension<T>(Func<ICollectionManager, T> factory = null)
        {
            T t;
            object o;
            Type key = typeof(T);
            // The lock covers both lookup and creation so the factory runs at most once per type,
            // even under concurrent callers.
            lock (_extensions)
            {
                if (!_extensions.TryGetValue(key, out o))
                {
                    // With no factory and no cached entry, o stays null and the cast yields
                    // default(T).
                    if (factory != null)
                    {
                        o = factory(this);
                        _extensions.Add(key, o);
                    }
                }
                t = (T)o;
            }
            return t;
        }

        T IWorkspaceServices.GetExtension<T>(Func<ICollectionManagerBase, T> factory)
            => GetExtension(c => factory(c));

        /// <summary>
        /// Upon completion, the collection manager will enter the <see cref="CollectionManager.Ready"/> state.
        /// </summary>
        /// <remarks>
        /// If necessary, this method will queue closing of the inventory collection with repository collection servers.
        /// </remarks>
        /// <returns>A task that represents the asynchronous closing operation.</returns>
        public Task Close()
        {
            return QueueEvent(new CloseEvent()).Task;
        }

        protected override void OnDefaultSecurityChanged()
        {
            base.OnDefaultSecurityChanged();
            TryTriggerAutoMount();
        }

        protected override void OnDefaultRepositoryChanged()
        {
            base.OnDefaultRepositoryChanged();
            TryTriggerAutoMount();
        }

        protected override void OnMountCompleted(ICollectionManagerEntry entry)
        {
            base.OnMountCompleted(entry);

            if (entry.IsInventory)
            {
                Check(entry.FS != null);
            }
            // The mount table is not rewritten while the inventory itself is still mounting.
            if (entry.IsPersistent && !Inventory.IsMounting)
            {
                Trace(ShowMountTable, "W4350-10: collection mount persisting " + entry.FileName.Quote() + " ...");
                if (TryOpenInventoryProjector() == null)
                {
                    Warning(true, "E4351-03: inventory collection was not found, ignored.");
                }
            }
            if (entry.IsDefaultApplication)
            {
                if (entry.Manifest.Template == DORLERIA.Manifest.ManifestKind.ApplicationManifest)
                {
                    Trace(Verbose, "W4424-12: application " + entry.Manifest.DisplayName.Quote() + " activate ...");
                    QueueEvent(new ApplicationActivateEvent(entry.PresentationPath));
                }
                else
                {
                    Warning(true, "W4424-15: application manifest not available, application NOT enabled.");
                }
            }
            // Only created inventories receive reports; checking IsValueCreated avoids building an
            // inventory just to report an entry.
            if (!entry.IsInventory && _inventory.IsValueCreated && !entry.IsDefaultApplication)
            {
                this.Inventory.Report(entry);
            }
        }

        protected override void OnUnMountBefore(ICollectionManagerEntry entry)
        {
            base.OnUnMountBefore(entry);
        }

        protected override void OnUnMountCompleted(ICollectionManagerEntry entry)
        {
            base.OnUnMountCompleted(entry);

            // Only the current inventory's own entry invalidates it: the entry of an inventory
            // closed before (at a logout) may report its unmount after the next user's inventory
            // began to mount, which it would replace.
            if (entry.IsInventory && _inventory.IsValueCreated && (_inventory.Value as InventoryManager)?.Entry == entry)
            {
                OnInventoryUnMounted();
            }
            else if (entry.IsPersistent && entry.IsDeletePending)
            {
                if (TryOpenInventoryProjector() is IFileSystemProjector w)
                {
                    Trace(ShowMountTable, "R4521-12: remove collection from mount-table ...");
                    // Only persistent entries marked for deletion are removed from the mount
                    // table; other unmounts leave their record in place.
                    MountTableUpdate(w, entry, remove: true);
                }

            }

            // Uses IsInventoryMounted, which reads Inventory and therefore creates the manager if
            // none exists yet.
            if (!entry.IsInventory && IsInventoryMounted)
            {
                this.Inventory.Report(entry);
            }
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Closing)
            {
                // Closing runs on a separate thread because CloseWork blocks on the inventory
                // close and then queues CloseCompleteEvent back to the event loop.
                new Thread(CloseWork).Start();
            }
            else if (snew is DORLERIA.Collections.Abstract.CollectionManager.Ready)
            {
                // Releases every close waiter once Ready is reached again.
                _closewaiters.Complete();
            }
        }

        private void ProcessInventoryReady(InventoryReadyEvent e)
        {
            OnInventoryMounted(e.Entry);
        }

        private void ProcessClose(CloseEvent e)
        {
            bool queued = false;
            // Only the first close from Ready starts closing; later closes during Closing or
            // Disposing are queued behind it.
            if (State is CollectionManager.Ready && !(State is Closing))
            {
                queued = EnqueueClose(e);
                SetState(new Closing());
            }
            else if (State is Closing || State is CollectionManager.Disposing)
            {
                queued = EnqueueClose(e);
            }
            else if (State is Initial)
            {
                // A workspace that never left Initial goes straight to Final with nothing to
                // close.
                SetState(new Final());
            }
            else if (State is Final)
            {
                // no synchronous actions.
            }
            // Events not queued are completed at once, so callers of Close never wait forever.
            if (queued == false)
            {
                e.Complete(null);
            }
        }

        private void ProcessCloseComplete(CloseCompleteEvent e)
        {
            if (State is Closing)
            {
                // A fresh inventory is prepared before returning to Ready, so the next Mount
                // starts from an unused manager.
                InvalidateInventory();
                TriggerInventoryStatus(InventoryStatus.Closed);
                // A close caused by Dispose continues into disposal instead of returning to Ready.
                if (WasDisposed)
                {
                    QueueEvent(new DisposeEvent());
                }
                else
                {
                    SetState(new CollectionManager.Ready());
                }
            }
            else if (State is Initial) 
            {
                return;
            }
            else ReportUnhandledEvent(e);
        }

        private void CloseExtensions()
        {
            List<object> extensions;

            // The list is copied and cleared under the lock, and disposal happens outside it, so
            // an extension's Dispose cannot deadlock against GetExtension.
            lock(_extensions)
            {
                extensions = _extensions.Values.ToList();
                _extensions.Clear();
            }

            foreach (var extension in extensions)
            {
                CloseExtensions(extension);
            }
        }

        private void CloseExtensions(object extension)
        {
            // A failing extension is logged and skipped so the rest still close.
            try
            {
                Trace(Verbose, "M4842-04: extension [" + extension + "] closing ...");
                (extension as IDisposable)?.Dispose();
                Trace(Verbose, "M4842-04: extension [" + extension + "] closed.");
            }
            catch (Exception ex)
            {
                Warning(true, "W4605-03: extension [" + extension + "] failed to close: " + ex.Message, ex);
            }
        }

        private void InstallToInventory(global::Security.Context.ISecurityContext security)
        {
            if(TryOpenInventoryProjector() is IFileSystemProjector i)
            {
                new InventoryInstaller(i).Register(security);
            }
            else
            {
                throw new NotSupportedException("E4496-24: inventory unavailable.");
            }
        }

        /// <summary>
        /// Internal operation to determine whether an inventory collection
        /// should be automatically mounted (no account, no repository).
        /// </summary>
        private bool GetCanInventoryBeMounted()
        {
            return DefaultRepository != null && DefaultSecurity != null;
        }

        /// <summary>
        /// Conditionally invokes inventory mounting in the background.
        /// </summary>
        /// <remarks>
        /// This is just a sugar operation for server dependency injection.
        /// </remarks>
        private void TryTriggerAutoMount()
        {
            // Auto-mount needs repository, security and the enable flag together, and fires at
            // most once per workspace.
            if (CanInventoryBeMounted && EnableAutoMount && !_automountattempted)
            {
                _automountattempted = true;
                Trace(Verbose, "M4428-10: inventory attempting auto-mount ...");
                // Mount errors are only logged; nothing awaits this task.
                Mount().ContinueWith(t =>
                {
                    Exception exception = t.Exception;
                    if (exception != null)
                    {
                        exception = exception.PruneToSignificant();
                        Warning(true, "W4428-10: inventory auto-mount failed: " + exception.Message, exception);
                    }
                    else
                    {
                        Trace(Verbose, "W4428-10: inventory auto-mount completed.");
                    }
                });
            }
        }

        private void SetEnableAutoMount(bool value)
        {
            // Only a real change can trigger; setting the same value again does nothing.
            if (_enableautomount != value)
            {
                _enableautomount = value;
                TryTriggerAutoMount();
            }
        }

        private void OnInventoryMounted(ICollectionManagerEntry inventry)
        {
            Trace(Verbose, "M4441-11: inventory collection mounted.");
            // SetResult throws if the task already completed, so this must run only once per
            // inventory instance.
            _inventoryready.SetResult(0);
            TriggerInventoryStatus(InventoryStatus.Ready);
        }

        private void OnInventoryUnMountBefore(ICollectionManagerEntry inventry)
        {
        }

        private void OnInventoryUnMounted()
        {
            // Notifies the old manager before InvalidateInventory disposes it and replaces the
            // Lazy.
            Inventory.UnMounted();
            Trace(Verbose, "R4525-12: inventory unmounted.");
            InvalidateInventory();
            TriggerInventoryStatus(InventoryStatus.Closed);
        }

        private void TriggerInventoryStatus(InventoryStatus scode)
        {
            // Handlers run synchronously on the calling thread.
            if (InventoryStatusChanged != null)
            {
                var e = new InventoryStatusEventArgs(scode);
                InventoryStatusChanged(this, e);
            }
        }

        internal IFileSystemProjector TryOpenInventoryProjector()
        {
            IFileSystemProjector fs = null;
            // Returns null when the "@" collection is not open, so callers must test the result.
            var m = OpenCollection(new[] { "@" });
            if (m != null)
            {
                fs = m.FS;
            }
            return fs;
        }

        private async Task CloseInventory()
        {
            try
            {
                Trace(Verbose, "M4842-16: inventory closing ...");
                TriggerInventoryStatus(InventoryStatus.Closing);
                // Close failures are logged rather than thrown, so CloseWork still queues
                // CloseCompleteEvent.
                await Inventory.Close();
                Trace(Verbose, "M4842-16: inventory closed.");
            }
            catch (Exception ex)
            {
                var e = ex.PruneToSignificant();
                Warning(true, "W4842-17: inventory closing failed: " + e.Message, e);
            }
        }

        internal void SetInventoryMounted(InventoryManager inventory)
        {
            // Ignores mount notices from an inventory manager that has already been replaced, so a
            // stale instance cannot complete the current ready task.
            if(_inventory.IsValueCreated == true && _inventory.Value == inventory)
            {
                QueueEvent(new InventoryReadyEvent(inventory.Entry));
            }
        }

        protected override object OnGetService(Type stype)
        {
            object service = null;
            // Inventory services are served only after the ready task completes; otherwise the
            // request falls through to the base lookup.
            if (IsInventoryAvailable)
            {
                if (stype == typeof(IInventoryManager))
                {
                    service = Inventory;
                }
                else if (stype == typeof(IRepositoryPreferences))
                {
                    service = Inventory.RepositoryPreferences;
                }
                else if (stype == typeof(DORLERIA.Interfaces.IMountManager))
                {
                    service = Inventory.MountManager;
                }
                else if (stype == typeof(DORLERIA.Interfaces.IContactManager))
                {
                    service = Inventory.ContactManager;
                }
                else if (stype == typeof(DORLERIA.Interfaces.IPostingManager))
                {
                    service = Inventory.Postings;
                }
                else if (stype == typeof(DORLERIA.Interfaces.IDashboardManager))
                {
                    service = Inventory.Dashboard;
                }
                else if (stype == typeof(DORLERIA.Notifications.INotificationStore))
                {
                    service = Inventory.Notifications;
                }
                else if (stype == typeof(DORLERIA.Publications.IPublicationManager))
                {
                    service = Inventory.Publications;
                }
            }
            if (service == null)
            {
                service = base.OnGetService(stype);
            }
            return service;
        }

        private IRepositoryPreferences CreateRepositoryPreferencesManager()
        {
            IRepositoryPreferences rpm;
            if (IsInventoryAvailable)
            {
                var file = new SynchronizedFileAccessor(this, DefaultRepositorySettingsFileName, LockDomain.Local);
                rpm = new RepositoryPreferencesManager(file);
                Trace(Verbose, "M4841-13: repository preferences manager created.");
            }
            else
            {
                rpm = null;
            }
            return rpm;
        }

        protected void MountTableUpdate(IFileSystemProjector fs, ICollectionManagerEntry entry, bool remove = false)
        {
            var uri = entry.CollectionURI;
            var path = new[] { "mount", DefaultMountFileName }.ToPath();

            try
            {
                Trace(ShowMountTable, "M4376-11: mount-table write to "
                    + (fs.CollectionName + "/" + path).Quote() + " ...");

                var ax = new MountTableSerializer();
                // OpenOrCreate means a missing file is loaded from an empty stream.
                using (Stream a = fs.OpenFile(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var mt = ax.Load(a);
                    if (!remove)
                    {
                        mt.Insert(MountTableRecordFromEntry(entry));
                    }
                    else
                    {
                        mt.Remove(entry.FileName);
                    }
                    // Truncates before saving so a shorter table leaves no stale bytes of the old
                    // one at the end.
                    a.SetLength(0);
                    a.Position = 0;
                    ax.Save(mt, a);
                }
                Trace(ShowMountTable, "M4376-11: mount-table write successful.");
            }
            catch (Exception ex)
            {
                // Write errors are only logged; mount and unmount still complete.
                Warning(true, "M4376-13: mount-table write error: " + ex.Message, ex);
            }
        }

        protected DORLERIA.Collections.Data.MountTableRecord MountTableRecordFromEntry(ICollectionManagerEntry entry)
        {
            var r = new DORLERIA.Collections.Data.MountTableRecord();
            r.CollectionURI = entry.CollectionURI;
            r.MountPath = entry.PresentationPath.ToRootedPath();
            var replication = entry.Replication;
            if (replication != null)
            {
                var rs = replication.GetReplicationStatus();
                // Records one repository URI per publication in the replication status.
                r.Repositories = rs.Publications.Select(p => p.RepositoryURI).ToList();
            }
            return r;
        }

        private bool EnqueueClose(CloseEvent e)
        {
            bool queued = false;
            // After Dispose, close waiters join the dispose queue so they finish with disposal
            // rather than with a return to Ready.
            if (WasDisposed)
            {
                queued = _disposewaiters.Enqueue(e);
            }
            else
            {
                queued = _closewaiters.Enqueue(e);
            }
            return queued;
        }

        private void CloseWork()
        {
            Exception error = null;
            try
            {
                CloseExtensions();
                CloseInventory().Wait();
            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
            }
            // Always queued, with or without an error, so the state machine leaves Closing.
            QueueEvent(new CloseCompleteEvent(error));
        }

        /// <summary>
        /// Derives from Ready, so any check against Ready also matches a workspace that is closing.
        /// </summary>
        private class Closing : CollectionManager.Ready
        {
        }

        protected class CloseEvent : WaitableEventTaskBase<int>
        {
        }

        protected class CloseCompleteEvent : EventBase
        {
            public Exception Error { get; }

            public CloseCompleteEvent(Exception error)
            {
                Error = error;
            }
        }

        protected class InventoryReadyEvent : EventBase
        {
            public ICollectionManagerEntry Entry { get; }

            public InventoryReadyEvent(ICollectionManagerEntry entry)
            {
                Entry = entry;
            }
        }
    }
}
