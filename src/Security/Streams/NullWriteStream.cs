using System;
using System.IO;

namespace Security.Streams
{
	/// <summary>
	/// Write-only stream that discards what is written to it, counting the bytes; used to skip
	/// content of a stream that cannot seek.
	/// </summary>
	public class NullWriteStream : Stream
	{
		/// <summary>A shared instance; its count is not meaningful when shared.</summary>
		public static NullWriteStream Instance { get; } = new NullWriteStream();

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => _length;
		public override long Position { get => _length; set => throw new NotSupportedException(); }

		private long _length;

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count)
		{
			System.Threading.Interlocked.Add(ref _length, count);
		}
	}
}
