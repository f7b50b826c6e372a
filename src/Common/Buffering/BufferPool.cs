namespace Common.Buffering
{
	using System;
	using System.Linq;
	using System.Diagnostics;
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// Process-wide pool of byte arrays grouped by power-of-two size. Every buffer handed out is
	/// tracked as borrowed until released, and only borrowed buffers may be released.
	/// </summary>
	public sealed class BufferPool
	{
		#region construction and destruction

		// requested buffer sizes are grouped to powers of most 2 to minimize "strays"

		public const int MinimumExponent = 8; // 256
		public const int MaximumExponent = 20; // 1M


		/// <summary>
		/// Free buffers of one size; any free one may be handed out.
		/// </summary>
		private class BufferEntry
		{
			public BufferEntry(int size)
			{
				this.Size = size;
				this.Buffers = new HashSet<byte[]>();
			}

			public int Size { get; }

			public HashSet<byte[]> Buffers { get; }

			/// <summary>
			/// Allocates a buffer of an appropriate size.
			/// </summary>
			/// <returns>The allocate.</returns>
			public byte[] Allocate()
			{
				byte[] buffer;

				lock (this.Buffers)
				{
					var reuse = this.Buffers.FirstOrDefault();
					if (reuse != null)
					{
						this.Buffers.Remove(reuse);
						buffer = reuse;
					}
					else
					{
						buffer = new byte[this.Size];
					}
				}

				return buffer;
			}

			/// <summary>
			/// Releases the specified buffer for reuse.
			/// </summary>
			/// <param name="buffer">The buffer.</param>
			public bool Release(byte[] buffer)
			{
				// A buffer may only go back to the free list of its own size.
				Check(buffer.Length == this.Size);

				lock (this.Buffers)
				{
					// False when the buffer is already free, so it is never counted back twice.
					return this.Buffers.Add(buffer);
				}
			}
		}


		#endregion

		#region fields

		public static readonly BufferPool Instance = new BufferPool();


		private int _bytesinuse;
		private readonly Dictionary<byte[], string> _tags = new Dictionary<byte[], string>();
		private readonly Dictionary<int, BufferEntry> _entries;
		#endregion

		#region construction and destruction

		/// <summary>
		/// Initializes a new instance of the <see cref="BufferPool"/> class.
		/// </summary>
		private BufferPool()
		{
			this.Lock = new object();
			this._entries = new Dictionary<int, BufferEntry>();
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents this instance.</returns>
		public override String ToString()
		{
			return this.GetType().Name;
		}

		#endregion

		#region private members

		private object Lock { get; }

		/// <summary>
		/// Calls vanish at compile time unless VERBOSE is defined.
		/// </summary>
		[Conditional("VERBOSE")]
		private void Trace(string message)
		{
			Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).Submit();
		}

		private static void Check(bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "E4227-02: buffer-pool check error.");
		}

		/// <summary>
		/// Allocates a buffer that holds at least the number of bytes requested.
		/// </summary>
		/// <param name="bytesrequired">The bytesrequired.</param>
		/// <returns>System.Byte[].</returns>
		public byte[] Allocate(Int64 bytesrequired, string tag = null)
		{
			var result = this.GetEntry(this.ComputeBufferSize(bytesrequired)).Allocate();

			Interlocked.Add(ref this._bytesinuse, result.Length);
			lock (this._tags)
			{
				// Untagged buffers are labelled "#" plus their hash code in hex.
				this._tags[result] = tag ?? "#" + result.GetHashCode().ToString("X8");
			}

			lock (this._borrowed)
			{
				var reuse = this._borrowed.Add(result);
				// Throws when a buffer handed out is still marked borrowed, which means it was
				// also sitting in the free list.
				Check(reuse, "R4054-06: attempt to reuse a borrowed block.");
			}

			return result;
		}

		/// <summary>
		/// Returns the specified buffer for reuse.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		public void Release(byte[] buffer)
		{
			// Null is ignored; releasing a buffer that is not borrowed throws.
			if (buffer != null)
			{
				bool borrowed;
				lock (this._borrowed)
				{
					borrowed = this._borrowed.Remove(buffer);
				}

				if (borrowed)
				{
					if (this.GetEntry(buffer.Length).Release(buffer))
					{
						// The in-use count drops only when the buffer actually rejoins its free
						// list.
						Interlocked.Add(ref this._bytesinuse, -buffer.Length);
						lock (this._tags)
						{
							this._tags.Remove(buffer);
						}
					}
				}
				else
					Check(false, "R4052-21: attempt to release an unborrowed block (" + buffer.GetHashCode().ToString("X") + ").");
			}
		}

		public bool IsBorrowed(byte[] buffer)
		{
			lock (this._borrowed)
			{
				return this._borrowed.Contains(buffer);
			}
		}

		/// <summary>
		/// Calculates the next buffer size based on the actual number of bytes requested.
		/// </summary>
		/// <param name="bytesrequired">The bytesrequired.</param>
		/// <returns>System.Int32.</returns>
		private int ComputeBufferSize(long bytesrequired)
		{
			int result = 0;
			// 2 << i is 2 to the power i+1, so sizes run from 512 (i = 8) to 2,097,152 (i = 20). A
			// request for 300 bytes gets 512, 513 gets 1024, 0 gets 512; more than 2,097,152
			// throws.
			for (int i = MinimumExponent; i <= MaximumExponent; i++)
			{
				result = 2 << i;
				if (bytesrequired <= result) break;
				result = 0;
			}

			if (result == 0)
				throw new NotSupportedException("E3977-01: buffer pool request for " + bytesrequired + " exceeded the maximum allowable buffer size.");

			return result;
		}

		private BufferEntry GetEntry(int buffersize)
		{
			BufferEntry found;
			lock (this._entries)
			{
				// Size groups are created on first use and kept for the life of the pool.
				if (!this._entries.TryGetValue(buffersize, out found))
				{
					found = new BufferEntry(buffersize);
					this._entries.Add(buffersize, found);
				}
			}

			return found;
		}

		/// <summary>
		/// Computes and returns the total number of bytes allocated, which is a combination of the current number of bytes taken out from the
		/// pool and those remaining in the pool.
		/// </summary>
		/// <returns>System.Int32.</returns>
		private int GetBytesUsed()
		{
			int result;
			lock (this._entries)
			{
				// Free plus in-use bytes: one free 512-byte buffer and one borrowed 1024-byte
				// buffer give 1536.
				result = this._entries.Values.Sum(e => e.Size * e.Buffers.Count) + this._bytesinuse;
			}

			return result;
		}

		#endregion

		#region properties

		public int BytesUsed => this.GetBytesUsed();

		/// <summary>
		/// Only bytes currently handed out, without the free buffers.
		/// </summary>
		public int BytesActive => this._bytesinuse;

		public IEnumerable<string> Tags
		{
			get
			{
				lock (this._tags)
				{
					return this._tags.Values.ToList();
				}
			}
		}

		private readonly HashSet<byte[]> _borrowed = new HashSet<byte[]>();

		#endregion
	}
}
