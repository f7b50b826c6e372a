/*
 * A flat, serializable record of where one segment sits in a file and where its content comes
 * from. The ReadInstruction constructor turns its file offset and length into a StreamSection and
 * passes its content offset on as the offset inside the segment. Only repository segments can be
 * recorded.
 */
using System;

namespace DORLERIA.Streams.Data
{
    using DORLERIA.Streams.Segments;

    public class SegmentData
    {
        public SegmentData()
        {
        }

        /// <summary>
        /// FileOffset and Length become the section, and the instruction's ContentOffset becomes
        /// the offset added to the segment's own content offset.
        /// </summary>
        public SegmentData(Common.Segmentation.ReadInstruction<DORLERIA.Streams.StreamSegment> ri) : this(new StreamSection(ri.FileOffset, ri.Length), ri.ContentOffset, ri.Content)
        {
        }
        internal SegmentData(StreamSection section, long segmentoffset, StreamSegment segment) : this()
        {
            this.FileOffset = section.Offset;
            this.FileLength = section.Length;
            this.Format = segment.Format;
            // A segment without protection maps to ProtectionMethod.None.
            this.Protection = segment.Protection?.Method ?? ProtectionMethod.None;
            this.Compression = segment.Compression;
            // For example, a segment content offset of 100 and a segment offset of 20 give 120.
            this.ContentOffset = segment.ContentOffset + segmentoffset;
            this.ContentLength = segment.ContentLength;

            // Any other segment type throws ArgumentException after the common fields are set, so
            // no half-filled record is returned.
            if (segment is RepositorySegment reposegment)
            {
                // A missing repository or protection leaves RepositoryURI or ContentKey null.
                this.RepositoryURI = reposegment.Repository?.Location;
                this.ContentKey = reposegment.Protection?.ContentKey;
                this.StreamKey = reposegment.StreamKey;
                this.StreamOffset = reposegment.StreamOffset;
                this.StreamLength = reposegment.StreamLength;
            }
            else throw new ArgumentException("E4262-34: unable to serialize [" + segment + "].");
        }
        public CompressionMethod Compression;

        public byte[] ContentKey;
        public long FileLength;
        public long FileOffset;
        public SegmentFormat Format;
        public ProtectionMethod Protection;
        public string RepositoryURI;
        public long ContentOffset;
        public long ContentLength;
        public byte[] StreamKey;
        public long StreamLength;
        public long StreamOffset;
        /// <summary>
        /// Neither constructor sets Locator; it stays null unless assigned.
        /// </summary>
        public LocatorData Locator;
    }
}
