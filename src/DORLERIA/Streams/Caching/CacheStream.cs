/*
 * A MemoryStream that takes an identifier from ObjectIDFactory when it is built and prints that
 * identifier and its length in ToString, which is also the header used by its debug Trace.
 */
namespace DORLERIA.Streams.Caching
{
    using DORLERIA.Diagnostics;
    using Common;
    using System.Diagnostics;
    using System.IO;

    public class CacheStream : MemoryStream
    {
        protected int ID { get; }

        internal CacheStream() 
        {
            ID = ObjectIDFactory.Allocate();
        }

        /// <summary>
        /// MemoryStream takes int offsets, so both values are cast down; the stream wraps a slice
        /// of the caller's array rather than a copy, and Length equals the given length.
        /// </summary>
        internal CacheStream(byte[] buffer, long offset, long length) : base(buffer, (int)offset, (int)length)
        {
            ID = ObjectIDFactory.Allocate();
        }

        protected bool Verbose => true;
        /// <summary>
        /// Length is printed in hex with at least five digits; a length of 300 prints as 0012C.
        /// </summary>
        public override string ToString() => GetType().Name + "(" + ID.ToString() + ", " + Length.ToString("X5") + ")";

        /// <summary>
        /// With the Conditional attribute, calls to Trace are compiled away unless the VERBOSE
        /// symbol is defined, so the condition is not even evaluated in other builds.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(bool condition, string message)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
