/*
 * Keeps session items in an in-memory dictionary guarded by a lock and backed by the manager's
 * storage. Writes that change a value are persisted and followed by a PersistSessionEvent. Reads
 * fall back to storage on a miss and remember misses with a placeholder, so repeated lookups do
 * not reach storage until it expires. Removal by predicate also clears serializable values from
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Interfaces;
using Communication.Diagnostics;
using Common;

namespace Communication.Server.HTTP.Implementation.Session
{
    public abstract class WebSession06Items : WebSession05Principal
    {
        private readonly object _itemlock = new object();
        private readonly Dictionary<string /*key*/, object /*item*/  > _items  = new Dictionary<string, object>();

        protected WebSession06Items(IWebSessionManager manager)
            : base(manager)
        {
        }

        private bool ShowItems => ClassTrace.IsTraceEnabled(typeof(WebSessionItemTraceFlag));

        protected override void OnItemChanged(string key, object value)
        {
            base.OnItemChanged(key, value);

            // Store item value in the session manager storage: 
            this.Manager.PersistItem(this.Session, key, value);

            // Request session persisting to indicate that session 'was touched'.
            this.QueueEvent(new PersistSessionEvent());
        }

        /// <summary>
        /// A null value removes the key. Change is judged by reference, so storing a distinct but
        /// equal object still counts as a change and is persisted again.
        /// </summary>
        public sealed override void SetItem(string key, object value)
        {
            bool changed = false;

            this.ValidateEventProcessing(false);

            lock (_itemlock)
            {
                if (value != null)
                {
                    object before;
                    if (_items.TryGetValue(key, out before))
                    {
                        if (before != value)
                        {
                            _items[key] = value;
                            changed = true;
                        }
                    }
                    else
                    {
                        _items.Add(key, value);
                        changed = true;
                    }
                }
                else
                    changed = _items.Remove(key);
            }


            // Logging and persistence run after the lock is released.
            if (changed)
            {
                // Show item changes:
                if (ShowItems)
                {
                    if (value != null)
                        Log.Debug("[{0,-30}] item+ [{1,-40}] ===== [{2}].", this, key.Quote(), value);
                    else
                        Log.Debug("[{0,-30}] item- [{1,-40}] cleared.", this, key.Quote());
                }

                OnItemChanged(key, value);
            }
        }

        public override object GetItem(string key)
        {
            object result = null;
            // Items cannot be read from inside an event handler.
            if (IsProcessing)
                throw new InvalidOperationException("E2195-08: cannot access session items while processing an event.");

            bool present;
            lock (_itemlock)
                present = _items.TryGetValue(key, out result);

            // Clear expired placeholder:
            var upi = result as UnmatchedItemPlaceholder;
            // A cached placeholder means storage had nothing; while it is unexpired the key counts
            // as present, so null is returned without a storage lookup, and once it expires the
            // load is retried.
            if (upi != null)
            {
                if (upi.IsExpired)
                    present = false;

                result = null;
            }

            // (Load item from persistence):
            if (present == false)
            {
                // Loads outside the lock, then caches the result, or a fresh placeholder if
                // storage returned null. Example: the first read of a key absent from storage
                // stores a placeholder, and the next read before expiry returns null straight from
                // the cache.
                result = LoadItem(key);
                lock (_itemlock)
                {
                    if (result != null)
                    {
                        if (ClassTrace.IsTraceEnabled(typeof(WebSessionTraceFlag)))
                            Trace("item " + key.Quote() + " loaded from session storage.");

                        _items[key] = result;
                    }
                    else
                    {
                        _items[key] = new UnmatchedItemPlaceholder();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The selector runs over a snapshot outside the lock, matching keys are removed under the
        /// lock, and values implementing IWebSessionSerializable are then persisted as null to
        /// clear them from storage.
        /// </summary>
        protected override void RemoveItems(Func<object, bool> selector)
        {
            IEnumerable<KeyValuePair<string, object>> matched;
            lock (_itemlock)
                 matched = _items.ToList();

            matched = matched.Where(p => selector(p.Value));

            lock (_itemlock)
            {
                var keys = matched.Select(p => p.Key).ToList();
                foreach (var key in keys)
                    _items.Remove(key);
            }

            foreach (var pair in matched)
            {
                if (pair.Value is IWebSessionSerializable)
                    PersistItem(pair.Key, null);
            }
        }
    }
}
