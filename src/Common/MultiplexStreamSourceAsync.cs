using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
	/// <summary>
	/// Shares one seekable base stream among any number of readers: each read positions the base
	/// stream and reads under a gate, so readers never disturb each other's position.
	/// </summary>
	public class MultiplexStreamSourceAsync : IMultiplexStreamSource, IMultiplexStreamSourceAsync, IDisposable
	{
		/// <summary>With disposebase false the base stream stays the caller's and is not disposed here.</summary>
		public MultiplexStreamSourceAsync(Stream basestream, bool disposebase)
		{
			_base = basestream ?? throw new ArgumentNullException(nameof(basestream));
			_disposebase = disposebase;
		}

		/// <summary>A reader of length bytes from offset.</summary>
		public Stream OpenReader(long offset, long length)
		{
			return new MultiplexReadStream(this, offset, length);
		}

		/// <summary>Readers need no bookkeeping here: each read stands alone.</summary>
		public long RegisterReader(MultiplexReadStream reader)
		{
			return _base.Length;
		}

		public void UnRegisterReader(MultiplexReadStream reader)
		{
		}

		public int ReadAcquiredStream(long position, byte[] buffer, int offset, int count)
		{
			_gate.Wait();
			try
			{
				_base.Position = position;
				return _base.Read(buffer, offset, count);
			}
			finally
			{
				_gate.Release();
			}
		}

		public async Task<int> ReadAcquiredStreamAsync(long position, byte[] buffer, int offset, int count)
		{
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				_base.Position = position;
				return await _base.ReadAsync(buffer, offset, count).ConfigureAwait(false);
			}
			finally
			{
				_gate.Release();
			}
		}

		public void Dispose()
		{
			if (_disposebase)
			{
				_base.Dispose();
			}
		}

		private readonly Stream _base;
		private readonly bool _disposebase;
		private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
	}
}
