/*
 * Encrypts payloads with AES-CBC and PKCS7 padding, then authenticates them with an HMAC-SHA256
 * tag cut to one block. The output is laid out as IV, then ciphertext, then tag. SetKey supplies
 * the key that every other call uses, for both the cipher and the HMAC. UnProtect reads the same
 * layout back and checks the tag before it decrypts anything. EncryptBlock gives a single raw
 * block encryption under that same key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Common;

namespace Security.Protection
{
    using Exceptions;
    using Interfaces;

    [ObjectFactory(10)]
    public class Aes2532Protection : ProtectionBase, IProtocolProtection
    {
		private readonly Aes _aes;
		private byte[] _key;
		private byte[] _nextiv;

		public Aes2532Protection() : base()
		{
			_aes = Aes.Create();
			_aes.Mode = CipherMode.CBC;
			_aes.Padding = PaddingMode.PKCS7;
		}

		public override Int32 KeyLength => _aes.KeySize >> 3;
		public override Int32 BlockSize => _aes.BlockSize >> 3;
		public Int32 TagSize => BlockSize;

		public void SetKey(Object key)
		{
			var keyBytes = GetKeyFromArgument(key);

			// Keys longer than 16 bytes are cut to their first 16, so a 32-byte argument becomes a
			// 16-byte key; shorter keys are stored unchanged.
			if ( 16 < keyBytes.Length )
				keyBytes = keyBytes.Extract(0, 16);

			_key = keyBytes;
		}

		public void SetIV(Byte[] iv) => _nextiv = iv;

		/// <exception cref="System.ArgumentException">E2533-03: block size mismatch.</exception>
		public Byte[] EncryptBlock(Byte[] counter)
		{
			if ( counter.Length < BlockSize )
				throw new ArgumentException("E2533-03: block size mismatch.");

			var output = new Byte[BlockSize];
			// With an all-zero IV, CBC on one block equals a plain AES block encryption. Only the
			// first BlockSize bytes of counter are used, and no padding is added because
			// TransformBlock is not the final call.
			using ( var ctx = _aes.CreateEncryptor(_key, new Byte[BlockSize]) )
				ctx.TransformBlock(counter, 0, BlockSize, output, 0);

			return output;
		}

		public Byte[] Protect(Byte[] plain)
		{
			if ( _nextiv == null )
				_nextiv = GenerateRandomIV();

			Byte[] result;

			// Use MemoryStream directly instead of CryptoStream to allow ETM authentication.
			using ( var stream = new MemoryStream() )   // Encrypt-then-MAC 
			using ( var encryptor = _aes.CreateEncryptor(_key, _nextiv) )
			using ( var hmac = new HMACSHA256(_key) )
			{
                Byte[] ctag;

				// The IV goes first so that UnProtect can take it from the first BlockSize bytes.
				stream.Write(_nextiv);
				stream.Write(encryptor.TransformFinalBlock(plain, 0, plain.Length));
				// Rewinding makes the HMAC cover the IV plus the ciphertext. ComputeHash reads to
				// the end, so the tag write that follows appends. For a 5-byte input with 16-byte
				// blocks, the result is 16 IV + 16 padded ciphertext + 16 tag = 48 bytes.
				stream.Position = 0;

                // Compute HMAC-SHA256 over IV and cipher block.
				ctag = hmac.ComputeHash(stream);

                // Append authentication tag after cipher block.
				stream.Write(ctag, 0, TagSize);

				result = stream.ToArray();
            }

			// Clearing the IV makes it single use: the next Protect gets a fresh random IV unless
			// SetIV is called again.
			_nextiv = null;
			return result;
		}

		/// <exception cref="ProtectionException">E2533-04: A2532 authentication tag error.</exception>
		public Byte[] UnProtect(Byte[] enciphered)
		{
			Byte[] result, tag, ctag;

			// Gather initial vector for CBC.
			var iv = enciphered.Extract(0, BlockSize);

			using ( var decryptor = _aes.CreateDecryptor(_key, iv) )
			using ( var hmac = new HMACSHA256(_key) )
				{
				// Compute hash without authentication tag.
				ctag = hmac.ComputeHash(enciphered, 0, enciphered.Length - TagSize);

				// The tag is checked before decryption, so a mismatching message throws
				// ProtectionException without any plaintext being produced. For a 48-byte input,
				// the HMAC covers bytes 0 to 31 and decryption reads 16 bytes from offset 16.
				ValidateTag(enciphered, ctag);

				// Decrypt body.
				result = decryptor.TransformFinalBlock(
					enciphered,
					BlockSize,
					enciphered.Length - BlockSize - TagSize);
			}

			return result;
		}
		private void ValidateTag(byte[] buffer, byte[] ctag)
		{
			Int32 offset, length;
			Boolean equal = true;

			offset = buffer.Length - TagSize;
			// All TagSize bytes are compared and the result accumulated, with no early exit. The
			// last TagSize bytes of buffer are checked against the first TagSize bytes of ctag.
			for ( length = 0 ; length < TagSize ; length++ )
			{
				equal &= (buffer[offset + length] == ctag[length]);
            }

			if ( !equal )
				throw new ProtectionException("E2533-04: A2532 authentication tag error.");
        }
    }
}
