using DORLERIA.Diagnostics;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace DORLERIA.Collections
{
    /// <summary>
    /// Lock manager. Keeps the lock entries in a tree by path, tracks acquired lock handles by their token
    /// and drives the state machines of the entries from a one-second timer.
    /// </summary>
    class LockManager : StatefulObject, IDisposable
    {
        /// <summary>
        /// The collection manager that owns this lock manager.
        /// </summary>
        public ICollectionManager Collections { get; }

        /// <summary>
        /// Lock entries by path segments.
        /// </summary>
        readonly Tree<Locking.LockEntry> _tree;
        /// <summary>
        /// Fires every second on a thread-pool thread; Elapsed handlers can overlap if one tick
        /// runs longer than the interval.
        /// </summary>
        readonly System.Timers.Timer _timer;
        /// <summary>
        /// Keyed by lock token; guarded by locking the dictionary itself, separately from the tree
        /// lock.
        /// </summary>
        readonly Dictionary<string, Locking.LockHandle> _activehandles;

        /// <summary>Creates the lock manager for a collection manager.</summary>
        public LockManager(ICollectionManager collections)
        {
            this.Collections = collections ?? throw new ArgumentNullException(nameof(collections));
            this._tree = new Tree<Locking.LockEntry>();
            // The timer starts in the constructor, so entries may be ticked before the caller
            // finishes wiring up the manager.
            this._timer = new System.Timers.Timer(interval: 1000);
            this._activehandles = new Dictionary<string, Locking.LockHandle>(); 
            this._timer.Elapsed += OnTick;
            this._timer.AutoReset = true;
            this._timer.Start();
        }

        protected override bool ShowEvents => true;

        protected override void Dispose(bool disposing)
        {
            _timer.Stop();
            _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Finds the entry for a path and creates it if requested. Thread-safe.
        /// </summary>
        public ILockEntry GetEntry(IEnumerable<string> path, bool createif = false)
        {
            lock (_tree)
            {
                Locking.LockEntry result;
                // Returns null when the path has no entry and createif is false; the
                // create-and-set runs under the tree lock so two callers cannot register different
                // entries for one path.
                if ((result = _tree.Get(path) as Locking.LockEntry) is null && createif)
                {
                    result = new Locking.LockEntry(this, path);
                    _tree.Set(path, result);
                }
                return result;
            }
        }

        /// <summary>
        /// Removes an entry from the tree (file/directory deleted). Active handles are released.
        /// </summary>
        public void SetDeleted(IEnumerable<string> path)
        {
            lock (_tree)
            {
                // Re-enters the tree lock through GetEntry, which is allowed because Monitor locks
                // are reentrant on the same thread.
                if (GetEntry(path, false) is Locking.LockEntry entry)
                {
                    // Handles are released while the tree lock is held, so Release must not wait
                    // on another thread that needs the tree lock.
                    foreach(var handle in entry.QueryActive())
                    {
                        handle.Release();
                    }
                    // Setting null clears the path slot; the entry object itself stays usable by
                    // anyone still holding it.
                    _tree.Set(path, null);
                }
            }
        }

        /// <summary>
        /// Enumerates all lock entries.
        /// </summary>
        public IEnumerable<ILockEntry> GetAllEntries()
        {
            lock (_tree)
            {
                // Copied to a list inside the lock so callers can enumerate after the lock is
                // released without seeing concurrent changes.
                return _tree.All().ToList();
            }
        }

        /// <summary>
        /// Indicates whether this lock manager has an active instance of a lock identified by the lock token.
        /// </summary>
        public bool IsLockAcquired(string token)
        {
            lock (_activehandles)
            {
                return _activehandles.ContainsKey(token);
            }
        }

        /// <summary> Removes the entry from the tree if it is still the registered entry for its path. </summary>
        internal void Remove(Locking.LockEntry entry)
        {
            lock (_tree)
            {
                // Reference comparison: if the path was reset and recreated meanwhile, the newer
                // entry is left in place.
                if (_tree.Get(entry.Segments) == entry)
                {
                    _tree.Set(entry.Segments, null);
                }
            }
        }

        /// <summary> Called by the lock state machines to report the successful acquire/release of a lock. </summary>
        internal void ReportLock(Locking.LockHandle lh, bool acquired)
        {
            lock (_activehandles)
            {
                // A second acquire with the same token overwrites the earlier handle; a release of
                // an unknown token does nothing.
                if (acquired) _activehandles[lh.Token] = lh;
                else _activehandles.Remove(lh.Token);
            }
        }

        private void OnTick(object sender, ElapsedEventArgs e)
        {
            List<Locking.LockEntry> entries;
            lock (_tree)
            {
                // Snapshot under the lock; the entries are ticked outside it so an entry calling
                // back into Remove or GetEntry cannot deadlock on the tree.
                entries = _tree.All().ToList();
            }
            foreach (var entry in entries)
            {
                // Each entry is guarded separately so one failing state machine does not stop the
                // others for this tick.
                try
                {
                    // run the state machine of the entry
                    entry.OnTick();
                }
                catch (Exception ex)
                {
                    Warning(true, "W4333-01: LM tick error: " + ex.Message, ex);
                }
            }
        }
    }
}
