/*
 * Interns stream digests process-wide. One lazily created instance maps each digest to a
 * StreamEntry, which is itself the StreamKey handed to callers, so lookups of an equal digest
 * return the same key object until Clear. Each entry can hold one attached object per exact type,
 * created by a caller's factory and later queried, replaced or detached. The map and each entry's
 * attachment table are guarded by separate locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Abstract;
using Common;

namespace DORLERIA.Streams.Caching
{
    /// <summary>
    /// Maintains a pool of unique stream keys, and associated attachments
    /// </summary>
    public class StreamKeyManager
    {
        private readonly Dictionary<byte[], StreamEntry> _smap;

        public static StreamKeyManager Instance => _instance.Value;

        private StreamKeyManager()
        {
            // Keys are matched through ByteArrayComparer instead of the default reference equality
            // of arrays.
            _smap = new Dictionary<byte[], StreamEntry>(new ByteArrayComparer());
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(StreamKeyManagerTraceFlag));

        protected static void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(StreamKeyManager), message).WithData(data).Submit();
        }

        protected static void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", nameof(StreamKeyManager), message).WithData(data).Submit();
        }


        public static void Clear() => Instance.ClearAll();

        public static StreamKey LoadKey(byte[] digest) => Instance.GetEntry(digest);

        /// <summary>
        /// Returns the manager's stored copy of the digest, creating an entry on first use. A null
        /// digest passes through as null.
        /// </summary>
        public static byte[] Intern(byte[] digest) => digest == null ? null : Instance.GetEntry(digest).Digest;

        public static T Attach<T>(byte[] digest, Func<StreamKey, T> factory, bool reuse = true)
        {
            T t = default(T);
            StreamEntry entry = Instance.GetEntry(digest);
            if (entry != null)
            {
                t = entry.Attach(factory, reuse);
            }
            return t;
        }

        /// <summary>
        /// Looks up without creating an entry, so querying an unknown digest returns null and
        /// leaves the map unchanged.
        /// </summary>
        public static T Query<T>(byte[] digest) where T:class
        {
            StreamEntry entry = Instance.GetEntry(digest, false);
            return entry == null ? default(T) : entry.Query<T>();
        }

        public IEnumerable<T> GetAttached<T>() where T : class
        {
            lock (_smap)
            {
                // ToList copies the results while the map lock is held. Each entry's own lock is
                // taken inside that lock.
                return _smap.Select(p => p.Value.Query<T>()).OfType<T>().ToList();
            }
        }

        public bool Detach<T>(byte[] digest)
        {
            bool found = false;
            var entry = GetEntry(digest, false);
            if (entry != null)
            {
                found = entry.Detach<T>();
            }
            return found;
        }


        /// <summary>
        /// The digest is copied before it is stored, so later changes to the caller's array cannot
        /// alter the key. The not-found warning can fire only when createif is false.
        /// </summary>
        private StreamEntry GetEntry(byte[] digest, bool createif = true)
        {
            StreamEntry entry;
            lock (_smap)
            {
                if (!_smap.TryGetValue(digest, out entry) && createif)
                {
                    digest = CloneDigest(digest);
                    entry = new StreamEntry(digest);
                    _smap.Add(digest, entry);
                    Trace(Verbose, "M4258-23: stream-key " + digest.ToBase32() + " inserted.");
                }
            }

            if (entry == null)
                Warning(Verbose, "M4436-12: stream-key " + digest.ToBase32() + " not found.");


            return entry;
        }

        private byte[] CloneDigest(byte[] digest)
        {
            byte[] clone = new byte[digest.Length];
            Array.Copy(digest, clone, clone.Length);
            return clone;
        }

        /// <summary>
        /// Drops every entry along with its attachments. A later LoadKey for the same digest yields
        /// a new key object, not the one handed out earlier.
        /// </summary>
        private void ClearAll()
        {
            lock (_smap)
            {
                _smap.Clear();
            }
        }


        private static readonly Lazy<StreamKeyManager> _instance = new Lazy<StreamKeyManager>(() => new StreamKeyManager());

        private class StreamEntry : StreamKey
        {
            protected object SyncRoot { get; }

            public override byte[] Digest { get; }

            private Dictionary<Type, object> Attachments { get; }

            public StreamEntry(byte[] digest)
            {
                Digest = digest;
                Attachments = new Dictionary<Type, object>();
            }

            /// <summary>
            /// Keeps one attachment per exact type T. With reuse, the first stored object is
            /// returned; without it, the factory runs again and its result replaces the old one.
            /// The factory runs under the entry lock, so concurrent attaches on one key wait for
            /// it.
            /// </summary>
            public T Attach<T>(Func<StreamKey, T> factory, bool reuse)
            {
                T resource;
                Type key = typeof(T);
                lock (Attachments)
                {
                    if (!Attachments.TryGetValue(key, out var candidate))
                    {
                        resource = factory(this);
                        Attachments.Add(key, resource);
                    }
                    else if (!reuse)
                    {
                        resource = factory(this);
                        Attachments[key] = resource;
                    }
                    else
                    {
                        resource = (T) candidate;
                    }
                }
                return resource;
            }

            /// <summary>
            /// Matches on the exact type argument, so an object attached under a derived type is
            /// not found by querying its base type.
            /// </summary>
            public T Query<T>()
            {
                T resource = default(T);
                lock (Attachments)
                {
                    if (Attachments.TryGetValue(typeof(T), out var candidate))
                        resource = (T) candidate;
                }
                return resource;
            }

            public bool Detach<T>()
            {
                Type key = typeof(T);
                lock (Attachments)
                {
                    return Attachments.Remove(key);
                }
            }
        }
    }
}
