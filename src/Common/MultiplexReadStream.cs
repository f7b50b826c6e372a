using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
	/// <summary>
	/// A read-only, seekable reader of an <see cref="IMultiplexStreamSource"/>, over the whole
	/// content or over a window of it. It registers with the source when opened and unregisters
	/// when disposed; asynchronous reads go through <see cref="IMultiplexStreamSourceAsync"/>
	/// when the source offers it.
	/// </summary>
	public class MultiplexReadStream : Stream
	{
		public MultiplexReadStream(IMultiplexStreamSource source)
			: this(source, 0, null)
		{
		}

		/// <summary>Reads length bytes of the source from offset (to its end when length is null).</summary>
		public MultiplexReadStream(IMultiplexStreamSource source, long offset, long? length)
		{
			this.Source = source ?? throw new ArgumentNullException(nameof(source));
			var contentlength = source.RegisterReader(this);
			this.BaseOffset = Math.Min(offset, contentlength);
			this._length = Math.Min(length ?? long.MaxValue, contentlength - this.BaseOffset);
		}

		public IMultiplexStreamSource Source { get; }
		public long BaseOffset { get; }

		public override bool CanRead => !_isdisposed;
		public override bool CanSeek => !_isdisposed;
		public override bool CanWrite => false;
		public override long Length => _length;

		public override long Position
		{
			get => _position;
			set
			{
				if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
				_position = value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			count = this.Limit(count);
			if (0 == count) return 0;
			var result = this.Source.ReadAcquiredStream(this.BaseOffset + _position, buffer, offset, count);
			_position += result;
			return result;
		}

		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			if (!(this.Source is IMultiplexStreamSourceAsync asource))
			{
				return this.Read(buffer, offset, count);
			}
			count = this.Limit(count);
			if (0 == count) return 0;
			var result = await asource.ReadAcquiredStreamAsync(this.BaseOffset + _position, buffer, offset, count).ConfigureAwait(false);
			_position += result;
			return result;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin: this.Position = offset; break;
				case SeekOrigin.Current: this.Position = _position + offset; break;
				case SeekOrigin.End: this.Position = _length + offset; break;
			}
			return _position;
		}

		public override void Flush()
		{
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !_isdisposed)
			{
				_isdisposed = true;
				this.Source.UnRegisterReader(this);
			}
			base.Dispose(disposing);
		}

		private readonly long _length;
		private long _position;
		private bool _isdisposed;

		private int Limit(int count)
		{
			if (_isdisposed) throw new ObjectDisposedException(GetType().Name);
			return (int)Math.Max(0, Math.Min(count, _length - _position));
		}
	}
}
