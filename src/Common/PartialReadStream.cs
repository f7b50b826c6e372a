/*
 * Exposes a fixed-length, read-only window of another stream, starting at the underlying stream's
 * position at construction. Each Read first moves the underlying stream to BasePosition plus this
 * stream's own Position, so the underlying stream must support setting Position, and other code
 * may move it between reads.
 */
using System;
using System.IO;

namespace Common
{
	public class PartialReadStream : Stream
	{
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length { get; }
		public override long Position { get; set; }

		protected Stream Underlay { get; }
		public long BasePosition { get; }


		public PartialReadStream ( Stream underlay, long length )
		{
			this.Underlay = underlay;
			this.BasePosition = Underlay.Position;
			this.Length = length;
		}

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var remainder = this.Length - this.Position;
			// Reads are clamped to the window: with Length 10 and Position 8, a request for 100
			// bytes asks the underlying stream for 2, and at the end it asks for 0 and returns 0.
			count = (int)Math.Min(remainder, count);

			Underlay.Position = this.BasePosition + this.Position;
			count = Underlay.Read(buffer, offset, count);
			this.Position += count;

			return count;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
