/*
 * Describes a piece of data stored in a repository by its content and stream keys, offsets,
 * lengths, compression and protection. One constructor builds it from deserialized SegmentData and
 * a required repository. The other copies an existing segment and replaces only the stream key and
 * stream offset. The serializer recognizes this type and turns it back into segment records.
 */
using System;

using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    public class RepositorySegment : StreamSegment
    {
        /// <summary>
        /// Unlike the other members, which are fixed at construction, this is a public field that
        /// can be changed.
        /// </summary>
        public byte[] StreamKey;

        public override CompressionMethod Compression { get; }

        public override byte[] ContentKey { get; }

        public override long ContentOffset { get; }

        public override long ContentLength { get; }

        public override SegmentFormat Format { get; }

        public override ProtectionParameters Protection { get; }

        public IRepositoryLocator Repository { get; }

        public override long StreamLength { get; }

        public override long StreamOffset { get; }


        public RepositorySegment(IRepositoryLocator repository, SegmentData sdata)
        {
            this.Format = sdata.Format;
            // A null repository throws ArgumentNullException.
            this.Repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.ContentKey = sdata.ContentKey;
            this.ContentOffset = sdata.ContentOffset;
            this.ContentLength = sdata.ContentLength;
            this.StreamKey = sdata.StreamKey;
            this.StreamOffset = sdata.StreamOffset;
            this.StreamLength = sdata.StreamLength;
            this.Compression = sdata.Compression;
            // No protection gives null parameters. Any other method is paired with the segment's
            // ContentKey.
            this.Protection = ProtectionMethod.None == sdata.Protection ? null : new ProtectionParameters { Method = sdata.Protection, ContentKey = sdata.ContentKey };
        }

        public RepositorySegment(RepositorySegment rseg, byte[] streamkey, long streamoffset)
        {
            this.Format = rseg.Format;
            this.Repository = rseg.Repository;
            this.ContentKey = rseg.ContentKey;
            this.ContentOffset = rseg.ContentOffset;
            this.ContentLength = rseg.ContentLength;
            this.StreamKey = streamkey;
            this.StreamOffset = streamoffset;
            this.StreamLength = rseg.StreamLength;
            this.Compression = rseg.Compression;
            this.Protection = rseg.Protection;
        }

        public override string ToString()
        {
            // A null stream key gives empty parentheses.
            return this.GetType().Name + "(" + (this.StreamKey == null ? null : Common.DigestFormatter.To20String(this.StreamKey)) + ")";
        }
    }
}
