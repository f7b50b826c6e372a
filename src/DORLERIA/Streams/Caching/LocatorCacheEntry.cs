/*
 * Caches stream locators for one stream key, at most one per content offset, so concurrent readers
 * of an offset share a single locator. A failed load is removed again so that a later call can
 * retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DORLERIA.Streams.Abstract;
using Common;

namespace DORLERIA.Streams.Caching
{
    /// <summary>
    /// Internal accounting entry for an open locator.
    /// </summary>
    internal class LocatorCacheEntry
    {
        private Dictionary<long, Entry> _entries;

        public StreamKey Key { get; }

        public byte[] StreamKey => Key.Digest;

        public LocatorCacheEntry(StreamKey key)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            _entries = new Dictionary<long, Entry>();
        }

        protected bool Verbose => false;


        public override string ToString() => GetType().Name + "(" + StreamKey.To7String() + ")";

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        private class Entry
        {
            private readonly Lazy<IStreamLocator> _locator;
            public IStreamLocator Locator => _locator.Value;

            public Entry(Func<IStreamLocator> factory)
            {
                // Lazy's default mode is thread-safe: racing callers run the factory once and all
                // get its result. A thrown exception is cached and rethrown on every access.
                _locator = new Lazy<IStreamLocator>(factory);
            }
        }

        public IStreamLocator ReadLocator(long contentoffset, Func<IStreamLocator> factory)
        {
            Entry entry;

            lock (_entries)
            {
                if (!_entries.TryGetValue(contentoffset, out entry))
                {
                    entry = new Entry(() => CreateLocator(contentoffset, factory));
                    _entries.Add(contentoffset, entry);
                    Trace(Verbose, "M4291-29: DORLERIA locator " + StreamKey.To20String() + " added to locator cache.");
                }
            }

            IStreamLocator locator;
            // The locator is built outside the dictionary lock, so a slow factory blocks only the
            // callers waiting on the same offset.
            try
            {
                locator = entry.Locator;
            }
            catch
            {
                // Because Lazy keeps the failure, the failed entry is dropped so the next call
                // builds afresh. The identity check avoids removing a newer entry that another
                // caller has already stored.
                lock (_entries)
                {
                    if (_entries.TryGetValue(contentoffset, out var current) && current == entry)
                        _entries.Remove(contentoffset);
                }
                throw;
            }
            return locator;
        }

        private IStreamLocator CreateLocator(long contentoffset, Func<IStreamLocator> factory)
        {
            var locator = factory();
            Trace(Verbose, "M4300-10: locator cache loaded (" + StreamKey.To20String() + ", " + contentoffset + ") as [" + locator + "]:", locator.ToDebugString());
            return locator;
        }
    }
}
