/*
 * Implements the P4248 cipher. It is AES under the file encryption key in ECB mode without
 * padding, where each 16-byte block is XORed with a tweak derived from its byte offset in the
 * protected stream. The provider owns the AES object and one shared encryptor and decryptor.
 * CreateEncryptor and CreateDecryptor return a P4248Transform that starts at a given offset and
 * advances it as a CryptoStream feeds blocks through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Common;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Protection.P4248
{
	public class P4248ProtectionProvider :
		ProtectionProvider
	{
		public override int BlockSize
			=> 16;

		public ICryptoTransform Encryptor
		{
			get;
		}

		public ICryptoTransform Decryptor
		{
			get;
		}

		private readonly Aes _aes;
		private byte[] _iv;

		public P4248ProtectionProvider(byte[] fek)
		{
			this._aes = Aes.Create();
			// ECB handles every block alike; position dependence comes only from the offset tweak,
			// and the zero IV has no effect in this mode.
			this._aes.Mode = CipherMode.ECB;
			this._aes.Padding = PaddingMode.None;
			this._iv = new byte[this.BlockSize];
			this.Encryptor = this._aes.CreateEncryptor(fek, this._iv);
			this.Decryptor = this._aes.CreateDecryptor(fek, this._iv);
		}

		protected override void Dispose(bool disposing)
		{
			this._aes.Dispose();
			base.Dispose(disposing);
		}

		public override ICryptoTransform CreateDecryptor(long fileoffset)
		{
			return (new P4248Transform(this, fileoffset, true));
		}

		public override ICryptoTransform CreateEncryptor(long fileoffset)
		{
			return (new P4248Transform(this, fileoffset, false));
		}
	}

	internal class P4248Transform :
		ICryptoTransform,
		IDisposable
	{
		public int BlockSize
			=> this.Provider.BlockSize;

		public int InputBlockSize
			=> BlockSize;

		public int OutputBlockSize
			=> BlockSize;

		public bool CanTransformMultipleBlocks
			=> true;

		/// <summary>
		/// Not reusable, because FileOffset advances with each call and is never rewound.
		/// </summary>
		public bool CanReuseTransform
			=> false;

		protected P4248ProtectionProvider Provider
		{
			get;
		}

		protected bool Decrypt
		{
			get;
		}

		protected long FileOffset
		{
			get;
			private set;
		}

		public P4248Transform(P4248ProtectionProvider provider, long fileoffset, bool decrypt)
		{
			this.Provider = provider;
			this.FileOffset = fileoffset;
			this.Decrypt = decrypt;
		}

		public override string ToString()
		{
			return (this.GetType().Name);
		}

		/// <summary>
		/// Calls are removed at compile time unless VERBOSE is defined.
		/// </summary>
		[Conditional("VERBOSE")]
		protected void Trace(string message)
		{
			Log.Create(LogSeverity.network)
				.WithHeader("[{0,-30}] {1}", this, message)
				.Submit();
		}

		protected void Check(bool condition, string message = null)
		{
			RuntimeChecking.Check(condition, message);
		}

		/// <summary>
		/// Nothing to release; the AES transforms belong to the provider.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Lengths must be whole 16-byte blocks. Encrypting XORs each plaintext block with its
		/// tweak into outbuffer, then AES-encrypts outbuffer in place. Decrypting AES-decrypts
		/// first and then XORs the same tweak. A block therefore decrypts correctly only at the
		/// same byte offset it was written at.
		/// </summary>
		public int TransformBlock(byte[] inbuffer, int inoffset, int length, byte[] outbuffer, int outoffset)
		{
			var r = 0;
			var l = 0;
			var n = BlockSize;
			var keyblock = new byte[n];

			this.Check(0 == (length % this.InputBlockSize));
			if(false == this.Decrypt)
			{
				for(l = 0 ; l < length ; l += n)
				{
					this.SetupKeyBlock(keyblock, this.FileOffset + l);
					for(var k = 0 ; k < n ; k++)
					{
						outbuffer[outoffset + l + k] = (byte) (inbuffer[inoffset + l + k] ^ keyblock[k]);
					}
				}

				r = this.Provider.Encryptor.TransformBlock(outbuffer, outoffset, length, outbuffer, outoffset);
			}
			else
			{
				r = this.Provider.Decryptor.TransformBlock(inbuffer, inoffset, length, outbuffer, outoffset);
				for(l = 0 ; l < length ; l += n)
				{
					this.SetupKeyBlock(keyblock, this.FileOffset + l);
					for(var k = 0 ; k < n ; k++)
					{
						outbuffer[outoffset + l + k] ^= keyblock[k];
					}
				}
			}

			// Advancing by the bytes produced keeps the tweaks continuous across calls; after 32
			// bytes from offset 0, the next call starts at 32.
			this.FileOffset += r;
			return (r);
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			// Leftover bytes mean the data was not block-aligned; only empty input passes.
			this.Check(inputCount == 0, $"E4249-17: alignment required.");
			return (new byte[] { });
		}

		/// <summary>
		/// Lays out the offset least significant byte first across 16 bytes, so 0x30 gives 30 00
		/// ... 00, then encrypts that block with the file key.
		/// </summary>
		private void SetupKeyBlock(byte[] result, long lba)
		{
			for(var n = 0 ; n < this.BlockSize ; n++)
			{
				result[n] = (byte) (lba & 0xFF);
				lba >>= 8;
			}

			this.Provider.Encryptor.TransformBlock(result, 0, this.BlockSize, result, 0);
		}
	}
}
