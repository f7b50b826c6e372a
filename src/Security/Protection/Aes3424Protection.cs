/*
 * Encrypts payloads with AES-CBC and appends an authentication tag that is encrypted along with
 * the data. The tag is the last CBC block of the plaintext, computed under an IV that is the
 * AES-ECB encryption of the message IV. Both AES instances are created lazily on first use and
 * need the key from SetKey. SetKey is refused once either instance exists. Protect writes the IV
 * followed by CBC of the plaintext and tag. UnProtect decrypts, splits off the last 16 bytes and
 * recomputes the tag to compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Common;

namespace Security.Protection
{
	using Exceptions;
	using Interfaces;

	public class Aes3424Protection : ProtectionBase, IProtocolProtection
    {
		private Byte[] _iv;
		private Byte[] _key;

		/// <summary>
		/// Lazily created AES instances; whether either one has been created decides whether SetKey
		/// may still change the key.
		/// </summary>
		private Lazy<Aes> _ecb;
		private Lazy<Aes> _cbc;

		public override Int32 BlockSize => 16;
		public override Int32 KeyLength => 16;
		protected Aes ECB => _ecb.Value;
		protected Aes CBC => _cbc.Value;

		public Aes3424Protection() : base()
		{ Reset(); }

		public override String ToString() => GetType().Name + "(" + DigestFormatter.To7String(_key) + ")";
		private void Trace(String message) => Common.Log.Debug("[{0,-30}] {1}", this, message);

		private void Reset()
		{
			// Construct as a factory.
			_ecb = new Lazy<Aes>(CreateECB);
			_cbc = new Lazy<Aes>(CreateCBC);
		}
		private void EnsureKey()
		{
			if ( _key == null )
				throw new ProtectionException("E3056-02: protection [" + this + "] key required.");
		}

		public void SetIV(Byte[] iv)
		{
			_iv = iv;
		}

		public void SetKey(Object key)
		{
			var keyBytes = GetKeyFromArgument(key);

			if ( KeyLength < keyBytes.Length )
				keyBytes = keyBytes.Extract(0, KeyLength);

			// Once Protect, UnProtect, EncryptBlock or DecryptBlock has created an instance, the
			// key is fixed. Before that, repeated SetKey calls replace the key, and Reset installs
			// fresh, unevaluated instances.
			if ( _cbc.IsValueCreated || _ecb.IsValueCreated )
				throw new InvalidOperationException("E3224-16: key-material already assigned.");

			_key = keyBytes;
			Reset();
		}
		/// <summary>
		/// The CBC instance gets no key of its own; callers pass _key and an IV to each
		/// CreateEncryptor or CreateDecryptor call.
		/// </summary>
		private Aes CreateCBC()
		{
			EnsureKey();

			var aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			return aes;
		}
		private Aes CreateECB()
		{
			EnsureKey();

			var aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = _key;
			return aes;
		}

		/// <summary>
		/// ECB without padding encrypts each 16-byte block on its own, so the input must be a whole
		/// number of blocks and the output has the same length.
		/// </summary>
		public Byte[] EncryptBlock(Byte[] counter)
		{
			using ( var enc = ECB.CreateEncryptor() )
				return enc.TransformFinalBlock(counter, 0, counter.Length);
		}

		public Byte[] DecryptBlock(Byte[] counter)
		{
			using ( var dec = ECB.CreateDecryptor() )
				return dec.TransformFinalBlock(counter, 0, counter.Length);
		}

		public Byte[] Protect(Byte[] plain)
		{
			Byte[] result;

			// A preset IV from SetIV is used once and cleared below; otherwise a random one is
			// generated.
			var iv = _iv ?? GenerateRandomIV();

			// The tag IV is the ECB encryption of the message IV, so UnProtect can rebuild it from
			// the IV it receives.
			var tag = DeriveAuthenticationSecret(iv);

			var atag = ComputeAuthenticationTag(tag, plain);

			var output = new MemoryStream();
			using ( output )
			using ( var encryptor = CBC.CreateEncryptor(_key, iv) )
			using ( var streamer = new CryptoStream(output, encryptor, CryptoStreamMode.Write) )
			{
				// The IV is written to the underlying stream, not through the CryptoStream, so it
				// stays in clear ahead of the ciphertext. For 5 bytes of plaintext, 5 + 16 tag
				// bytes pad to 32, giving 48 bytes in total.
				StreamExtensions.Write(output, iv);

				streamer.Write(plain, 0, plain.Length);
				StreamExtensions.Write(streamer, atag);
			}
			result = output.ToArray();
			_iv = null;

			return result;
		}

		private Byte[] ComputeAuthenticationTag(Byte[] authsecret, Byte[] plain)
		{
			byte[] result;

			using ( var output = new MemoryStream() )
			using ( var encryptor = CBC.CreateEncryptor(_key, authsecret) )
			using ( var streamer = new CryptoStream(output, encryptor, CryptoStreamMode.Write) )
			{
				streamer.Write(plain, 0, plain.Length);
				streamer.FlushFinalBlock();
				
				result = new Byte[BlockSize];
				// After FlushFinalBlock adds the PKCS7 padding, the tag is the last ciphertext
				// block. For 20 bytes of input, the 32-byte output yields bytes 16 to 31.
				output.Position = output.Length - BlockSize;
				output.Read(result, 0, result.Length);
			}

			return result;
		}

		private void Xor(Byte[] left, Byte[] right, Int32 offset)
		{
			var length = left.Length;
			for ( var index = 0 ; index < length ; index++ )
				left[index] ^= right[index + offset];
		}

		/// <exception cref="ProtectionException">E3056-01: protection authentication-tag mismatch.</exception>
		public Byte[] UnProtect(Byte[] enciphered)
		{
			Byte[] result;

			// Get initialization vector.
			var iv = enciphered.Extract(0, 16);
			var sec = DeriveAuthenticationSecret(iv);

			var output = new MemoryStream();
			using ( output )
			using ( var decryptor = CBC.CreateDecryptor(_key, iv) )
			using ( var streamer = new CryptoStream(output, decryptor, CryptoStreamMode.Write) )
			{
				// Decrypt entire cipher-text (body with trailing authentication tag).
				streamer.Write(enciphered, 16, enciphered.Length - 16);
				// FlushFinalBlock removes the padding, so output holds the plaintext followed by
				// the 16-byte tag.
				streamer.FlushFinalBlock();

				var tag = new Byte[16];

				// Extract received authentication tag.
				output.Position = output.Length - 16;
				output.Read(tag, 0, 16);
				
				// Strip received authentication tag.
				output.SetLength(output.Length - 16);

				// Check authentication tag.
				var sec2 = ComputeAuthenticationTag(sec, output.ToArray());
				// A nonzero result from CompareS means the received and recomputed tags differ,
				// and the decrypted plaintext is discarded by throwing.
				if ( ByteArrayComparer.CompareS(tag, sec2) != 0 )
					throw new ProtectionException("E3056-01: protection authentication-tag mismatch.");
			} // Close streams before accessing output contents.

			result = output.ToArray();
			
			return result;
		}

		private Byte[] DeriveAuthenticationSecret(Byte[] iv)
		{
			return EncryptBlock(iv);
		}
	}
}
