/*
 * A lazily created singleton that builds CacheStream instances, either empty and growable or over
 * a slice of a caller's byte array. Slice bounds are checked before the stream is built, and each
 * allocation is logged only while Verbose is true.
 */
using System;

namespace DORLERIA.Streams.Caching
{
    using DORLERIA.Diagnostics;
    using Common;

    public class CacheStreamManager
    {
        public static CacheStreamManager Instance => _instance.Value;

        private static readonly Lazy<CacheStreamManager> _instance = new Lazy<CacheStreamManager>(() => new CacheStreamManager());

        protected bool Verbose = false;

        private CacheStreamManager()
        {

        }
        public override string ToString() => GetType().Name;

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// A failed check throws ApplicationException with the given message, or with the default
        /// message when none is passed.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "M4303-02: cache stream manager check error.");
            }
        }

        public CacheStream Allocate()
        {
            var cs = new CacheStream();
            Trace(Verbose, "M4257-03: cache +++ [" + cs + "]");
            return cs;
        }

        /// <summary>
        /// Wraps the whole array; a null buffer throws at buffer.Length before any check runs.
        /// </summary>
        public CacheStream Allocate(byte[] buffer)
        {
            return Allocate(buffer, 0L, buffer.Length);
        }

        public CacheStream Allocate(byte[] buffer, long offset, long length)
        {
            // Offset and length must both be non-negative.
            Check(offset >= 0 && !(length < 0));
            // The slice must end inside the array: with a 10-byte buffer, offset 4 and length 6
            // pass (4 + 6 = 10), but length 7 throws.
            Check(offset + length <= buffer.Length);
            var cs = new CacheStream(buffer, offset, length);
            Trace(Verbose, "M4263-44: cache +++ [" + cs + "] " + length + " bytes");
            return cs;
        }
    }
}
