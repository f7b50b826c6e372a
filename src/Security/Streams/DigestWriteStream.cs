using System;
using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
	/// <summary>
	/// Write stream that computes a digest over the data written, passing it on to a destination
	/// where one is given. The destination stays open when this stream is disposed.
	/// </summary>
	public abstract class DigestWriteStream : Stream
	{
		private readonly Stream _destination;
		private readonly HashAlgorithm _hash;
		private byte[] _digest;
		private long _length;

		protected DigestWriteStream(Stream destination, HashAlgorithm hash)
		{
			_destination = destination;
			_hash = hash ?? throw new ArgumentNullException(nameof(hash));
		}

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;

		/// <summary>
		/// The number of bytes written.
		/// </summary>
		public override long Length => _length;

		public override long Position
		{
			get => _length;
			set => throw new NotSupportedException();
		}

		/// <summary>
		/// The number of bytes the digest was computed over.
		/// </summary>
		public long GetComputedLength() => _length;

		/// <summary>
		/// The digest of all data written; no data can be written after it was taken.
		/// </summary>
		public byte[] GetDigest()
		{
			if (_digest == null)
			{
				_hash.TransformFinalBlock(new byte[0], 0, 0);
				_digest = _hash.Hash;
			}
			return (byte[])_digest.Clone();
		}

		/// <exception cref="InvalidOperationException">the digest was taken already.</exception>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (_digest != null)
			{
				throw new InvalidOperationException("E2290-20: digest stream was completed.");
			}
			_hash.TransformBlock(buffer, offset, count, null, 0);
			_length += count;
			_destination?.Write(buffer, offset, count);
		}

		public override void Flush() => _destination?.Flush();

		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// A destination closed before this stream (an inner stream of a cascade unwound
				// first) is not flushed again.
				if (_destination?.CanWrite == true) _destination.Flush();
				_hash.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
