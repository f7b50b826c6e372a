using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DORLERIA.Content;
using DORLERIA.Streams;
using Common;

namespace DORLERIA.Repositories {
    /// <summary>Provides transient, volatile stream storage.</summary>
    public class VolatileStreamRepository : IStreamRepository, IStreamRepositoryStreamInfo, IStreamRepositoryEnumerable {
        #region Public surface

        /// <summary>Creates an empty volatile stream repository.</summary>
        public VolatileStreamRepository() {
            // Digest keys are byte arrays, and the default comparer would match only the same
            // array instance. ByteArrayComparer matches by content, so an equal digest from any
            // source finds the entry.
            _map = new Dictionary<byte[], StreamEntry>(new ByteArrayComparer());
        }

        /// <summary>Gets the URI location of this repository.</summary>
        public virtual string Location {
            get {
                // _index differs for every instance in the process, so two volatile repositories
                // never report the same Location.
                return $"dorleria:volatile:{_index}";
            }
        }

        /// <summary>Gets the number of entries in this repository.</summary>
        public int NumberOfEntries => _map.Count;

        /// <summary>Gets the number of private bytes in streams in this repository.</summary>
        public virtual long PrivateBytes => _privatebytes;

        /// <summary>Gets the total bytes stored (accounting for multiple references) in this repository.</summary>
        public virtual long TotalBytes => _totalbytes;
        #endregion

        #region Useful bits

        /// <summary>Returns the type name and ID of this repository.</summary>
        public override string ToString() => $"{this.GetType().Name}({_index})";

        /// <summary>Writes a trace message.</summary>
        [Conditional("VERBOSE")]
        private void Trace(string format, params object[] args) {
            Log.Debug($"[{this}] {format}", args);
        }

        /// <summary>Logs the current utilization data.</summary>
        [Conditional("VERBOSE")]
        private void TraceUtilization() {
            // Both byte counts are divided by 1,000,000, so 2,500,000 total bytes prints as
            // 2.500000.
            Log.CreateDebug().WithSeverity(LogSeverity.highlight).WithHeader("R3155-06: VSR [{0}] status {1:0.000000} {2:0.0000000}", this, 1.0 * _totalbytes/1000000, 1.0 * _privatebytes / 1000000).Submit();
        }
        #endregion

        #region IStreamRepository implementation

        /// <summary>Determines if the specified stream exists in this repository.</summary>
        public virtual bool Head(byte[] digest, object p = null) {
            lock (_lockobj) {
                return _map.ContainsKey(digest);
            }
        }

        /// <summary>Gets the contents of the specified stream in this repository.</summary>
        /// <param name="digest"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public virtual Stream Get(byte[] digest, object p = null) {
            // Any non-null parameter is rejected here, while Head accepts p and ignores it.
            if (p != null) {
                throw new ArgumentException($"E2465-13: volatile stream repository does not support GET parameter [{p}].");
            }

            lock (_lockobj) {
                if (_map.TryGetValue(digest, out var streamsource)) {
                    // GetStream runs while the repository lock is held, so entry implementations
                    // must not call back into this repository.
                    return streamsource.GetStream();
                }
                else {
                    // An unknown digest yields null rather than an exception.
                    return null;
                }
            }
        }

        /// <summary>Saves the specified stream by reusing the specified identifier.</summary>
        public virtual byte[] Put(Stream stream, object p = null) {
            // The input is copied from its current position into memory, so the caller may dispose
            // its stream once Put returns.
            Stream store = new MemoryStream();
            stream.CopyTo(store);
            // Rewinding is required so the digest and every later read start at the first copied
            // byte.
            store.Position = 0;

            // This grows with every Put, including puts whose digest is already stored.
            _privatebytes += store.Length;
            byte[] digest;
            StreamEntry entry;
            IDynamicStreamContent content = new AdHocStreamContent(store, false);
            entry = new DynamicStreamContentEntry(content);
            // Identical content gives the same digest, so a repeated Put returns the existing key
            // and SetStream keeps the first entry.
            digest = content.CalculateDigest();

            SetStream(digest, entry);
            return digest;
        }

        /// <summary>Gets the length of stored (actual) data in this stream.</summary>
        /// <param name="digest"></param>
        /// <returns></returns>
        public virtual long GetStreamLength(byte[] digest) {
            long result;
            lock (_lockobj) {
                if (_map.TryGetValue(digest, out var entry)) {
                    return entry.ContentLength;
                }
                // -1 means "not stored"; 0 is a valid length for an empty stream.
                result = -1;
            }
            return result;
        }


        /// <summary>Discards all stored entries.</summary>
        public void Purge() => DiscardAll();


        /// <summary>Gets the collection of all stream digests.</summary>
        public IEnumerable<byte[]> GetStreamDigests() {
            lock (_lockobj) {
                // The keys are copied under the lock, so callers enumerate a snapshot that later
                // Put or Purge calls cannot change.
                return _map.Keys.ToList();
            }
        }

        #endregion

        #region IDisposable

        /// <summary>Disposes resources associated with this object.</summary>
        public void Dispose() {
            // Disposal only discards the entries; the repository object stays usable.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Disposes resources associated with this object.</summary>
        protected virtual void Dispose(bool disposing) {
            // no explicit disposable resources; empty the collection and that will be enough
            DiscardAll();
        }

        #endregion

        #region internal members

        /// <summary>Sets or overwrites the specified entry.</summary>
        protected void SetStream(byte[] digest, StreamEntry entry) {
            lock (_lockobj) {
                // The first entry for a digest wins, and a duplicate leaves both the map and
                // _totalbytes unchanged.
                if (!_map.ContainsKey(digest)) {
                    _map.Add(digest, entry);
                    _totalbytes += entry.ContentLength;
                }
                else {
                    // repository already has specified content
                }
            }
        }

        /// <summary>Discards the contents of all entries, disposes of each, and removes them from the collection.</summary>
        private void DiscardAll() {
            IEnumerable<StreamEntry> all;
            lock (_lockobj) {
                // gather a snapshot list up front under lock
                // this is because disposing of MT objects in the list might interact with the locked object
                // that deadlocks and you have to force exit the process. and then wash your hands.
                all = _map.Values.ToList();
                // The entries removed here are exactly the ones whose lengths were added in
                // SetStream, so the total falls back by the same amount.
                _totalbytes -= all.Sum(e => e.ContentLength);
                _map.Clear();
            }
            // The entries are already out of the map, so Get can no longer return them while they
            // are being disposed.
            foreach (StreamEntry e in all) {
                e.Dispose();
            }
        }

        #endregion

        #region Private members

        private readonly Dictionary<byte[], StreamEntry> _map;
        private long _privatebytes;
        private long _totalbytes;
        private static int _seed;
        private object _lockobj = new object();
        /// <summary>
        /// The counter is static and incremented atomically, so the first instance gets 1 and
        /// concurrent constructions never share an index.
        /// </summary>
        private int _index = Interlocked.Increment(ref _seed);

        #endregion

        #region Anciliary types

        /// <summary>
        /// DiscardAll disposes each entry once, after removing it from the map.
        /// </summary>
        protected abstract class StreamEntry : IDisposable {
            public abstract System.IO.Stream GetStream();

            public abstract long ContentLength { get; }
            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            protected virtual void Dispose(bool disposing) {
                // nothing to do, yet
            }
        }

        /// <summary>Loads stream content from a multiplex stream source.</summary>
        protected class MultiplexSourceEntry : StreamEntry {
            public override long ContentLength { get; }
            protected IMultiplexStreamSource Source { get; }
            public MultiplexSourceEntry(long contentlength, IMultiplexStreamSource source) {
                this.Source = source;
                this.ContentLength = contentlength;
            }
            /// <summary>
            /// Each call returns a new read stream over the shared source.
            /// </summary>
            public override System.IO.Stream GetStream() => new MultiplexReadStream(Source);
        }

        /// <summary>Loads stream content from a pinned dynamic stream content source.</summary>
        protected class DynamicStreamContentEntry : StreamEntry {
            protected IDynamicStreamContent Source { get; }
            /// <summary>
            /// Content whose size is unknown counts as 0 bytes toward TotalBytes.
            /// </summary>
            public override long ContentLength => Source.FileSize ?? 0;
            public DynamicStreamContentEntry(IDynamicStreamContent mux) {
                this.Source = mux;
                // The pin lasts for the entry's lifetime; Dispose releases it with the same
                // object.
                this.Source.Pin(this);
            }
            public override Stream GetStream() => Source.GetContent();
            protected override void Dispose(bool disposing) {
                Source.UnPin(this);
                base.Dispose(disposing);
            }
        }

        /// <summary>Represents a stream source of unknown value, which is buffered to completion.</summary>
        protected sealed class DefaultStreamEntry : DynamicStreamContentEntry {
            public override long ContentLength { get; }
            public DefaultStreamEntry(Stream source) : base(new AdHocStreamContent(source, false)) {
                // Length is read once at construction, so the source must support Length (seekable
                // streams do; others throw NotSupportedException).
                this.ContentLength = source.Length;
            }
            public override string ToString() {
                return $"{GetType().Name}({Source?.ToString()})";
            }
        }

        #endregion
    }
}
