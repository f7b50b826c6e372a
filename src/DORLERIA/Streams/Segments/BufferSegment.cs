/*
 * Serves a segment straight from an in-memory byte array. Content and stream length both equal the
 * array length, stream offset stays 0, and CacheStreamManager hands out streams over the whole
 * array or a slice of it.
 */
using System.IO;

using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    public class BufferSegment : DirectStreamSegment
    {
        public byte[] Buffer { get; }

        public override long ContentLength => this.StreamLength;

        public override SegmentFormat Format { get; }

        public override long StreamLength { get; }

        public override long StreamOffset { get; }


        public BufferSegment(byte[] buffer, SegmentFormat format = SegmentFormat.Content)
        {
            this.Buffer = buffer;
            this.StreamLength = buffer.Length;
            this.Format = format;
        }

        /// <summary>
        /// Shows the ID as four digits and the length as six hex digits; for example, 4096 bytes
        /// gives 001000.
        /// </summary>
        public override string ToString() => this.GetType().Name + "(#" + this.ID.ToString("D4") + ", " + this.StreamLength.ToString("X6") + ")";

        public override Stream GetStream()
        {
            return CacheStreamManager.Instance.Allocate(this.Buffer);
        }

        public override Stream GetStream(long offset, long length)
        {
            return CacheStreamManager.Instance.Allocate(this.Buffer, offset, length);
        }
    }
}
