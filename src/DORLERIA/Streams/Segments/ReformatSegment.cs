/*
 * Wraps another segment to give it a different Format, while passing through its lengths, stream
 * offset, compression and protection on each read.
 */
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    internal class ReformatSegment : StreamSegment
    {
        public StreamSegment BaseSegment { get; }

        /// <summary>
        /// ContentOffset and ContentKey are not forwarded and keep the base class's values.
        /// </summary>
        public override long ContentLength => this.BaseSegment.ContentLength;

        public override CompressionMethod Compression => this.BaseSegment.Compression;

        public override SegmentFormat Format { get; }

        public override ProtectionParameters Protection => this.BaseSegment.Protection;

        public override long StreamLength => this.BaseSegment.StreamLength;

        public override long StreamOffset => this.BaseSegment.StreamOffset;


        public ReformatSegment(StreamSegment other, SegmentFormat format = SegmentFormat.Content)
        {
            this.BaseSegment = other;
            this.Format = format;
        }

        public override string ToString()
        {
            // Shows the wrapped segment's text inside the type name.
            return this.GetType().Name + "(" + this.BaseSegment?.ToString() + ")";
        }
    }
}
