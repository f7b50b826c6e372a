/*
 * Presents the bytes after PhysicalOffset in a physical stream as a readable, writable, seekable
 * stream whose content is encrypted through a ProtectionProvider. Position is kept here, apart
 * from the physical stream's own position. Each Read or Write moves the physical stream to the
 * matching spot, then runs a CryptoStream with a transform built for that offset.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Common;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.BlockDevices.Protection
{
	public partial class ProtectedFileStream : Stream
	{
		public override bool CanRead
			=> true;

		public override bool CanSeek
			=> true;

		public override bool CanWrite
			=> true;

		/// <summary>
		/// Taken straight from the physical stream, so any trailing partial or padding bytes count.
		/// </summary>
		public override long Length
			=> Math.Max(0, this.PhysicalFile.Length - this.PhysicalOffset);

		public override long Position
		{
			get;
			set;
		}

		public Stream PhysicalFile
		{
			get;
		}
        
		public long PhysicalOffset
		{
			get;
		}
		
		protected ProtectionProvider Protection
		{
			get;
		}
		
		public ProtectedFileStream(Stream physicalfile, long offset, ProtectionProvider protection)
		{
			this.Protection = protection ?? throw new ArgumentNullException(nameof(protection));
			this.PhysicalFile = physicalfile ?? throw new ArgumentNullException(nameof(physicalfile));
			this.PhysicalOffset = offset;
		}

		public override void Flush()
		{
			this.PhysicalFile.Flush();
		}

		// NOTE for AES, input block size is 128 bit embedded - so expect null padding at block overhang.
		public override int Read(byte[] buffer, int offset, int count)
		{
			// Tweaks only match on 16-byte boundaries, so the read begins at the aligned position,
			// covers whole blocks, and drops the leading skip bytes. For example, Position 21 with
			// count 20 gives aligned 16, skip 5, and a 32-byte buffer (40 aligned down).
			var aligned = this.AlignLeft(this.Position);
			var skip = (int)(this.Position - aligned);
			var block = new byte[this.AlignLeft(skip + (long)count + 15)];
			var total = 0;
			this.PhysicalFile.Position = this.PhysicalOffset + aligned;
			using(var transform = this.Protection.CreateDecryptor(aligned))
			{
				using(var crypted = new CryptoStream(this.PhysicalFile, transform, CryptoStreamMode.Read, true))
				{
					int read;
					// Loops because a CryptoStream read may return fewer bytes than asked.
					while(total < block.Length && (read = crypted.Read(block, total, block.Length - total)) > 0)
					{
						total += read;
					}
				}
			}

			// Near the end fewer bytes than requested may come back, down to zero.
			count = Math.Max(0, Math.Min(count, total - skip));
			Array.Copy(block, skip, buffer, offset, count);
			this.Position += count;
			return (count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			var relative = 0L;

			switch(origin)
			{
				case SeekOrigin.Begin:
					relative = offset;
					break;

				case SeekOrigin.End:
					relative = (this.Length + offset);
					break;

				case SeekOrigin.Current:
					relative = (this.Position + offset);
					break;

				default:
					throw new ArgumentException();
			}

			// Clamped into 0..Length, so seeking past the end stops at the end rather than
			// extending the stream.
			relative = Math.Max(0, relative);
			relative = Math.Min(this.Length, relative);
			this.Position = relative;
			return (relative);
		}

		// NOTE for AES, input block size is 128 bit embedded - so expect null padding at block overhang.
		public override void Write(byte[] buffer, int offset, int count)
		{
			// Encryption starts at Position with no alignment step, so a write must start on a
			// 16-byte boundary and cover whole blocks to read back and to pass the transform's
			// final check.
			this.PhysicalFile.Position = this.PhysicalOffset + this.Position;
			using(var transform = this.Protection.CreateEncryptor(this.Position))
			{
				using(var crypted = new CryptoStream(this.PhysicalFile, transform, CryptoStreamMode.Write, true))
				{
					crypted.Write(buffer, offset, count);
				}
			}

			this.Position += count;
		}
		
		/// <summary>
		/// Rounds down to a multiple of 16; for example, 21 becomes 16.
		/// </summary>
		private long AlignLeft(long argument)
		{
			var alignmask = 16L - 1;
			return (argument & ~alignmask);
		}
	}
}
