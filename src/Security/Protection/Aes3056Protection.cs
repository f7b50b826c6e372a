/*
 * Encrypts byte payloads with AES-CBC and adds an authentication tag, producing a clear IV
 * followed by the ciphertext of the plaintext plus its tag. SetKey must run before any cipher use,
 * because the ECB and CBC instances are built lazily and rebuilt whenever the key changes. The tag
 * is the last CBC block of the plaintext encrypted under a secret IV, which is the message IV
 * encrypted with ECB. UnProtect reverses Protect: it reads the IV, decrypts, splits off the tag
 * and recomputes it for comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Common;

namespace Security.Protection
{
	using Interfaces;
	using Exceptions;

    public class Aes3056Protection : ProtectionBase, IProtocolProtection
    {
		/// <summary>
		/// IV for the next Protect call only; Protect clears it afterwards, so later calls fall
		/// back to a random IV.
		/// </summary>
		private Byte[] _iv;
		private Byte[] _key;

		private Lazy<Aes> _ecb;
		private Lazy<Aes> _cbc;

		public override Int32 BlockSize => 16;
		public override Int32 KeyLength => 16;
		protected Aes ECB => _ecb.Value;
		protected Aes CBC => _cbc.Value;

		public Aes3056Protection() : base()
		{ Reset(); }

		public override String ToString() => GetType().Name + "(" + DigestFormatter.To7String(_key) + ")";
		private void Trace(String message) => Common.Log.Debug("[{0,-30}] {1}", this, message);

		/// <summary>
		/// Lazy creation delays EnsureKey until first use, so constructing without a key succeeds,
		/// but any encryption or decryption throws until SetKey runs.
		/// </summary>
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

			// Longer keys are cut to their first 16 bytes, so a 32-byte key keeps bytes 0 to 15;
			// shorter keys are kept as given.
			if ( KeyLength < keyBytes.Length )
				keyBytes = keyBytes.Extract(0, KeyLength);

			if ( _key != null )
				Log.Restraint("R3224-16: [{0}] key is being replaced!", this);

			_key = keyBytes;
			// Rebuilding the lazy instances makes ECB pick up the new key.
			Reset();
		}
		/// <summary>
		/// No key is stored on this instance, so every CreateEncryptor or CreateDecryptor call
		/// passes the key and IV explicitly.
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
		/// With no padding, the input length must be a whole number of 16-byte blocks.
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

			var iv1 = _iv ?? GenerateRandomIV();
			var sec = ComputeAuthenticationTag(DeriveSecretIV(iv1), plain);

			var output = new MemoryStream();
			using ( output )
			using ( var encryptor = CBC.CreateEncryptor(_key, iv1) )
			using ( var streamer = new CryptoStream(output, encryptor, CryptoStreamMode.Write) )
			{
				// The IV is written straight to the output ahead of any ciphertext, so it stays in
				// clear as the first 16 bytes.
				StreamExtensions.Write(output, iv1);

				streamer.Write(plain, 0, plain.Length);			
				StreamExtensions.Write(streamer, sec);
			}
			result = output.ToArray();
			_iv = null;

			return result;
		}

		public Byte[] UnProtect(Byte[] enciphered)
		{
			Byte[] result;
			
			// Get initialization vector.
			var iv1 = enciphered.Extract(0, 16);
			var sec = DeriveSecretIV(iv1);

			var output = new MemoryStream();
			using ( output )
			using ( var decryptor = CBC.CreateDecryptor(_key, iv1) )
			using ( var streamer = new CryptoStream(output, decryptor, CryptoStreamMode.Write) )
			{
				// Decrypt entire cipher-text (body with trailing authentication tag).
				streamer.Write(enciphered, 16, enciphered.Length - 16);
				// FlushFinalBlock removes the PKCS7 padding, so the output holds exactly the
				// plaintext plus the tag before they are split.
				streamer.FlushFinalBlock();

				var atag = new Byte[16];

				// Extract received authentication tag.
				output.Position = output.Length - 16;
				// The tag is the last 16 decrypted bytes because Protect encrypted it after the
				// plaintext.
				output.Read(atag, 0, 16);
				
				// Strip received authentication tag.
				output.SetLength(output.Length - 16);
				
				// Check authentication tag.
				if ( ByteArrayComparer.CompareS(ComputeAuthenticationTag(sec, output.ToArray()), atag) != 0 )
					throw new ProtectionException("E3056-01: protection authentication-tag mismatch.");
			} // Close streams before accessing output contents.

			result = output.ToArray();
			
			return result;
		}

		private Byte[] DeriveSecretIV(Byte[] iv0)
		{
			return EncryptBlock(iv0);
		}

		private Byte[] ComputeAuthenticationTag(Byte[] secret, Byte[] plain)
		{
			using ( var encryptor = CBC.CreateEncryptor(_key, secret) )
			{
				var chain = encryptor.TransformFinalBlock(plain, 0, plain.Length);
				// PKCS7 pads the input, so the final block includes the padding; a 20-byte input
				// yields 32 bytes, and the tag is bytes 16 to 31.
				return chain.Extract(chain.Length - BlockSize, BlockSize);
			}
		}
    }
}
