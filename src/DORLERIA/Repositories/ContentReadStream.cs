/*
 * Exposes repository content, named by a digest, as a read-only stream that fetches the content
 * only when first needed, or wraps a stream handed to the constructor. The logical position lives
 * in _position. Seek and the Position setter only move that value, and Read copies it to the inner
 * stream before each read, so the inner stream's own position matters only during a call.
 * AcquireStream is the single place the inner stream is fetched, and it keeps that stream until
 * Dispose.
 */
using Common;
using System;
using System.IO;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A forward read-only stream that can get content from a repository on demand.
    /// </summary>
    public class ContentReadStream : Stream
    {
        #region Instance

        /// <summary>
        /// When true, Dispose also disposes the inner stream before dropping the reference.
        /// </summary>
        private bool _disposable = true;

        private Stream _stream;

        private long _position;

        public IStreamRepository Repository { get; }

        public byte[] Digest { get; }

		public override bool CanRead => true;

		/// <summary>
		/// Seeking works by setting Position or calling Seek.
		/// </summary>
		public override bool CanSeek => true;

		public override bool CanWrite => false;

		public override void Flush()
		{
			    // do nothing
		}

		/// <summary>
		/// Length is -1 until the inner stream is acquired. A Read, a Position set or a Seek from
		/// End acquires it, and a stream passed to the constructor has a length at once.
		/// </summary>
		public override long Length => _stream != null ? _stream.Length : -1;

		public override long Position
		{
			get
			{
				return _position;
			}
			set
			{
				AcquireStream();
				// The position may equal Length, meaning end of stream, but may not exceed it. For
				// example, with Length 100 the value 100 is accepted and 101 throws.
				if (0 <= value && value <= _stream.Length)
				{
					_position = value;
				}
				else
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}

        #endregion

        #region Constructor

        public ContentReadStream(IStreamRepository repository, byte[] digest)
		{
			Repository = repository ?? throw new ArgumentNullException("repository");
			Digest = digest ?? throw new ArgumentNullException("digest");
		}

        public ContentReadStream(Stream stream)
        {
            _stream = stream;
        }

        protected override void Dispose(bool disposing)
		{
			if (_stream != null)
			{
                if (_disposable)
                {
				    _stream.Dispose();
                }
				_stream = null;
			}
			base.Dispose(disposing);
		}
		public override int Read(byte[] buffer, int offset, int count)
		{
			Stream stream = AcquireStream();
			// Syncs the inner stream to the logical position, because Seek and the Position setter
			// never touch the inner stream.
			stream.Position = _position;
			int result = stream.Read(buffer, offset, count);
			_position += result;
			return result;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					Position = offset;
					break;
				case SeekOrigin.Current:
					Position = _position + offset;
					break;
				case SeekOrigin.End:
					// Example: with Length 100 and offset -10 the position becomes 90. The range
					// check happens in the Position setter.
					Position = AcquireStream().Length + offset;
					break;
				default:
					throw new ArgumentException("origin");
			}
			return _position;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException("E3152-18: [ContentReadStream] is read-only.");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("E3152-18: [ContentReadStream] is read-only.");
		}

		#endregion

		#region Utilities

		private Stream AcquireStream()
		{
			if (_stream == null)
			{
                // The lookup runs once per instance; later calls reuse _stream. A null result
                // throws instead of caching anything.
                Stream result = Repository.Get(Digest, null);
                if(result == null)
                {
                    throw new Exception("stream not found.");
                }
				_stream = result.ToSeekableStream();
			}
            return _stream;
		}

        #endregion

    }
}
