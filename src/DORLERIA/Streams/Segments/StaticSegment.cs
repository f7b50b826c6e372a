/*
 * Exposes a fixed window of a base stream as a segment. Content starts at offset 0 of the window
 * and is as long as the window. Readers are opened through a multiplexing source over the base
 * stream, which is created on first use and then reused by all later GetStream calls on this
 * segment.
 */
using System;
using System.IO;

using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    internal class StaticSegment : DirectStreamSegment
    {
        protected readonly Lazy<Common.MultiplexStreamSourceAsync> _multiplexsource;

        protected Stream BaseStream { get; }

        public override long StreamOffset { get; }

        public override long StreamLength { get; }

        public override long ContentOffset => 0;

        public override long ContentLength => this.StreamLength;

        public override SegmentFormat Format { get; }

        protected Common.MultiplexStreamSourceAsync StreamSource => this._multiplexsource.Value;


        public StaticSegment(Stream basestream, long offset, long length, SegmentFormat format = SegmentFormat.Content)
        {
            this.BaseStream = basestream;
            this.StreamOffset = offset;
            this.StreamLength = length;
            this.Format = format;
            this._multiplexsource = new Lazy<Common.MultiplexStreamSourceAsync>(() => new Common.MultiplexStreamSourceAsync(basestream, false));
        }

        public override string ToString()
        {
            // Shows the window as hex start..end; for example, offset 0x1000 and length 0x800 give
            // 001000..001800.
            return this.GetType().Name + "(" + this.Format.ToString() + ", " + this.StreamOffset.ToString("X6") + ".." + (this.StreamOffset + this.StreamLength).ToString("X6") + ")";
        }

        public override Stream GetStream()
        {
            return this.StreamSource.OpenReader(this.StreamOffset + this.ContentOffset, this.StreamLength);
        }

        public override Stream GetStream(long offset, long length)
        {
            // The offset is relative to the window start: with StreamOffset 0x1000 and offset
            // 0x20, the reader begins at 0x1020. The length is passed on unclamped.
            return this.StreamSource.OpenReader(this.StreamOffset + this.ContentOffset + offset, length);
        }
    }
}
