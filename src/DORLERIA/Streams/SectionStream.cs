/*
 * Gives a read-only view of the window [Offset, Offset+Length) of a base stream, with its own
 * Position counted from the window start. Each Read sets the base stream's Position to the
 * absolute offset before reading, so reads move the base stream. Seek throws; callers move the
 * view by setting Position.
 */
using System;
using System.IO;

namespace DORLERIA.Streams
{
    public class SectionStream : Stream
    {
        #region Properties ...

        protected Stream BaseStream { get; }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length { get; }
        public override long Position { get; set; }
        public long Offset { get; }
        public long Limit => Offset + Length;

        #endregion

        public SectionStream(Stream stream, long offset, long length)
        {
            BaseStream = stream ?? throw new ArgumentNullException("stream");
            Offset = offset;
            Length = length;
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? "M4256-13: section stream check error.");
        }

        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clamps the request to the window. For example, Offset 100, Length 50, Position 40 and
        /// count 20 give lower 40 and upper min(50, 60) = 50, so base bytes 140..150 are read and
        /// count becomes 10. At Position &gt;= Length the count is 0, which returns end of stream.
        /// </summary>
        public override int Read(byte[] buffer, int bufferoffset, int count)
        {
            var lower = Math.Min(Length, Position);
            var upper = lower + count;
            upper = Math.Min(Length, upper);
            lower = Offset + lower;
            upper = Offset + upper;

            count = (int) (upper - lower);
            BaseStream.Position = lower;
            count = BaseStream.Read(buffer, bufferoffset, count);

            // Advances by the bytes actually read, which may be fewer than requested.
            Position = Position + count;

            return count;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }

}
