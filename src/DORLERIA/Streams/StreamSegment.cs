/*
 * Base class for segments. Its properties default to an uncompressed, unprotected content segment
 * with zero offsets and lengths, for subclasses to override. Each instance takes a process-wide ID
 * from an interlocked counter.
 */
using System.Threading;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams
{
    public abstract class StreamSegment
    {
        private static int _seed;

        public virtual CompressionMethod Compression      => CompressionMethod.None;
        public virtual byte[]            ContentKey       => null;
        public virtual ProtectionParameters    Protection       => null;
        public virtual SegmentFormat     Format           => SegmentFormat.Content;
        public virtual long              ContentOffset    => 0;
        public virtual long              ContentLength    => 0;
        public virtual long              StreamOffset     => 0;
        public virtual long              StreamLength     => 0;
        public int ID { get; }
        /// <summary>
        /// Interlocked.Increment gives distinct IDs even during concurrent construction; the first
        /// ID is 1.
        /// </summary>
        public StreamSegment() => ID = Interlocked.Increment(ref _seed);
        /// <summary>
        /// D4 pads the ID, so the seventh segment prints as, for example, StaticSegment(#0007).
        /// </summary>
        public override string ToString() => $"{GetType().Name}(#{ID:D4})";
    }
}
