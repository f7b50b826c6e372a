/*
 * Provides a segment map of StreamSegment that can be frozen, after which CanWrite reports false;
 * locators accept only frozen maps. The copy constructors and the Copy methods read the source as
 * read instructions and write each one back, optionally at shifted offsets. Truncate reads, clears
 * and rewrites the map the same way. The copy, truncate, freeze and persistence steps take the
 * base SyncRoot lock of this map.
 */
using System.Linq;
using Common;
using Common.Segmentation;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    public class StreamSegmentMap : SegmentMap<StreamSegment>
    {
        public override bool CanWrite => base.CanWrite && !IsFrozen;
        public bool IsPersistent => GetIsPersistent();

        public bool IsFrozen { get; private set; }

        public StreamSegmentMap()
        {
        }

        public StreamSegmentMap(StreamSegmentMap other) : this()
        {
            Copy(other);
        }

        /// <summary>
        /// Copies offset..offset+length of the other map so that it starts at 0; for example,
        /// offset 0x100 and length 0x80 give entries at 0..0x80.
        /// </summary>
        public StreamSegmentMap(StreamSegmentMap other, long offset, long length) : this()
        {
            Copy(0, other, offset, length);
        }

        #region public

        public string ToDebugString() => Read(0, Limit).ToDebugString();

        #endregion

        #region copy range
        public void Copy(StreamSegmentMap map)
        {
            lock (SyncRoot)
            {
                foreach (var argument in map.Read(0, map.Limit))
                {
                    // Each piece keeps its file offset and its content offset, so the copy has the
                    // source's layout.
                    Write(argument.FileOffset, argument.Length, 0, argument.Content, argument.ContentOffset);
                }
            }
        }
        /// <summary>
        /// copys an offset-region from another segment list into this one
        /// </summary>
        public void Copy(long offsetto, StreamSegmentMap map, long offsetfrom, long length)
        {
            lock (SyncRoot)
            {
                long offset;
                var arguments = map.Read(offsetfrom, length);
                foreach (var argument in arguments)
                {
                    // Rebases each piece; for example, with offsetfrom 0x100 and offsetto 0x20, a
                    // piece at 0x140 is written at 0x60.
                    offset = argument.FileOffset - offsetfrom + offsetto;
                    Write(offset, argument.Length, 0, argument.Content, argument.ContentOffset);
                }
            }
        }
        #endregion

        public void Truncate(long start, long length)
        {
            lock (SyncRoot)
            {
                // Keeps only start..start+length and leaves the original offsets unchanged:
                // Truncate(0x100, 0x80) leaves entries at 0x100..0x180, not at 0.
                var arguments = Read(start, length);
                Clear();
                foreach (var argument in arguments)
                {
                    Write(argument.FileOffset, argument.Length, 0, argument.Content, argument.ContentOffset);
                }
            }
        }

        public StreamSegmentMap Freeze()
        {
            lock (SyncRoot)
            {
                // Freezing can be repeated and cannot be undone; returning this allows chaining,
                // as in new StreamSegmentMap(map).Freeze().
                if (!IsFrozen)
                {
                    IsFrozen = true;
                }
            }
            return this;
        }
        private bool GetIsPersistent()
        {
            bool persistent;
            lock (SyncRoot)
            {
                // All returns true for an empty map, so an empty map counts as persistent.
                persistent = _entries.Values.All(IsPersistentEntry);
            }
            return persistent;
        }

        private bool IsPersistentEntry(SegmentMap<StreamSegment>.Entry argument)
        {
            // Any other segment type, such as StaticSegment or BufferSegment, makes the whole map
            // non-persistent.
            return argument.Content is RepositorySegment;
        }
    }
}
