using System;
using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
	/// <summary>
	/// Read stream that computes a digest over the data read from its source.
	/// </summary>
	public abstract class DigestReadStream : Stream
	{
		private readonly Stream _source;
		private readonly HashAlgorithm _hash;
		private byte[] _digest;
		private long _position;

		protected DigestReadStream(Stream source, HashAlgorithm hash)
		{
			_source = source ?? throw new ArgumentNullException(nameof(source));
			_hash = hash ?? throw new ArgumentNullException(nameof(hash));
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => _source.Length;

		public override long Position
		{
			get => _position;
			set => throw new NotSupportedException();
		}

		/// <summary>
		/// The digest of all data read; nothing can be read after it was taken.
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
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_digest != null)
			{
				throw new InvalidOperationException("E2290-21: digest stream was completed.");
			}
			int n = _source.Read(buffer, offset, count);
			if (n > 0)
			{
				_hash.TransformBlock(buffer, offset, n, null, 0);
				_position += n;
			}
			return n;
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_source.Dispose();
				_hash.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
