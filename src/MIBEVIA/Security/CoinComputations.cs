/*
 * Derives coin tokens and keys as SHA-256 over label-prefixed inputs, and encrypts or decrypts a
 * coin payload of vouchers and references. Payloads are DER-encoded by VxDerSerializer and then
 * protected with AES-CBC. CoinProtection derives the key and IV by PBKDF2 from the coin secret and
 * sender block key, so decryption needs the same two inputs. Transfer tokens pair a sender secret
 * with a minter token in a DER encoding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Common;
using Serialization.BER;
using Serialization.OBTANOR;
using MIBEVIA.Data;
using MIBEVIA.Data.Coins;
using MIBEVIA.Serialization;
using MIBEVIA.Data.Validation;

using OBTANOR = global::Serialization.OBTANOR;

namespace MIBEVIA.Security
{


	public static class CoinComputations
	{


		/// <summary>Computes the sender coin token from the coin secret, the sender block key and the digest of vouchers.</summary>
		public static byte[] GetSenderCoinToken(byte[] coinsecret, byte[] senderblockkey, byte[] digestofvouchers) {
			// The label keeps this hash apart from other coin hashes built from the same inputs;
			// the three arrays follow it in the listed order.
			var token = "coin:stoken:".ToUTF8().Concat(new[] {
				coinsecret,
				senderblockkey,
				digestofvouchers
			}).ToSHA256();
			
			return token;
		}

		public static byte[] GetCoinConsensusKey(string schemeuri, byte[] mintertoken) {
			mintertoken = mintertoken ?? throw new ArgumentNullException(nameof(mintertoken));
			// The scheme URI plus a suffix prefixes the minter token, so the same token gives a
			// different key under each scheme.
			return (schemeuri + ":coin").ToUTF8().Concat(new[] { mintertoken }).ToSHA256();
		}

		public static byte[] GetCoinValidationValue(string schemeuri, byte[] sendertoken, byte[] mintertoken, byte[] senderblockkey, byte[] digestofvouchers) {
			// Only the scheme URI, the minter token and the sender token enter the hash, minter
			// token first.
			var key = (schemeuri + ":validator").ToUTF8().Concat(new[] { mintertoken, sendertoken }).ToSHA256();
			return key;
		}

		public static byte[] EncryptCoinPayload(byte[] coinsecret, byte[] senderblockkey, TransferRecord transferrecord) {
			var payload = new CoinPayload { Vouchers = transferrecord.Vouchers, References = transferrecord.References };

			var node = VxDerSerializer.EncodeCoinPayload(payload);
			// The full outer DER bytes are encrypted, so the decrypted bytes must be something
			// BERNode.Parse accepts.
			var data = new CoinProtection(coinsecret, senderblockkey).ProtectCoin(node.GetOuterBytes());

			return data;
		}

		public static CoinPayload DecryptCoinPayload(byte[] coinsecret, byte[] senderblockkey, byte[] payload) {
			var coinpayload = new CoinProtection(coinsecret, senderblockkey).UnProtectCoin(payload);
			var decoded = VxDerSerializer.DecodeCoinPayload(BERNode.Parse(coinpayload));
			return decoded;
		}

		public static byte[] EncodeTransferCoin(byte[] sendersecret, byte[] mintertoken) {

			var data = new CoinTransferToken {
				SenderSecret = sendersecret,
				MinterToken = mintertoken
			};

			return VxDerSerializer.EncodeCoinToken(data).GetOuterBytes();
		}

		public static CoinTransferToken DecodeTransferCoin(byte[] coin) {

			coin = coin ?? throw new ArgumentNullException(nameof(coin));

			return VxDerSerializer.DecodeCoinToken(BERNode.Parse(coin));
		}

	}

	/// <summary>Encrypts the coin payload with a key derived from the coin secret and the sender block key.</summary>
	/// <remark>Uses a symmetric key.</remark> 
	public class CoinProtection {
		byte[] _secret;
		readonly byte[] _senderblockkey;

		public CoinProtection(byte[] coinsecret, byte[] senderblockkey) {
			_secret = coinsecret;
			_senderblockkey = senderblockkey;
		}

		public byte[] ProtectCoin(byte[] plaintext) {

			// Key and IV are derived again from the same secret and block key on every call, so
			// ProtectCoin and UnProtectCoin agree without storing them.
			var (key, iv) = DeriveKeyMaterial();

			using (var aes = CreateAesKey())
			using (var output = new MemoryStream()) {
				using (var encryptor = aes.CreateEncryptor(key, iv))
				using (var crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write)) {
					crypto.Write(plaintext);
					// FlushFinalBlock writes the padded last block; reading output before it would
					// drop the tail.
					crypto.FlushFinalBlock();
					return output.ToArray();
				}
			}

		}


		public byte[] UnProtectCoin(byte[] ciphertext) {

			var (key, iv) = DeriveKeyMaterial();

			using (var aes = CreateAesKey())
			using (var output = new MemoryStream()) {
				using (var decryptor = aes.CreateDecryptor(key, iv))
				using (var crypto = new CryptoStream(output, decryptor, CryptoStreamMode.Write)) {
					crypto.Write(ciphertext);
					// On decryption FlushFinalBlock checks and removes the PKCS7 padding, so a
					// wrong secret or corrupted data normally throws CryptographicException here.
					crypto.FlushFinalBlock();
					crypto.Flush();
					return output.ToArray();
				}
			}

		}

		Aes CreateAesKey() {
			var aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			return aes;
		}

		(byte[] key, byte[] iv) DeriveKeyMaterial() {

			// PBKDF2 with SHA-256 and 10000 iterations, using the sender block key as the salt.
			var kdf = new Rfc2898DeriveBytes(_secret, _senderblockkey, 10000, HashAlgorithmName.SHA256);

			// The two GetBytes calls read consecutive output: the first 32 bytes form the AES-256
			// key and the next 16 the IV, so this order must stay fixed.
			var key = kdf.GetBytes(32);
			var iv = kdf.GetBytes(16);

			return (key, iv);
		}

		static byte[] GenerateRandom(int length) {
			byte[] data = new byte[length];
			using (var rng = RandomNumberGenerator.Create()) {
				rng.GetBytes(data);
			}
			return data;
		}
	}

}
