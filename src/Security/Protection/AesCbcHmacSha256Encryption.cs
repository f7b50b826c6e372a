/*
 * Encrypts and authenticates data with AES in CBC mode with PKCS7 padding plus an HMAC keyed with
 * the same key, and lays the result out as IV, then ciphertext, then MAC. SetKey must run first,
 * because it sets the key, the cipher template and the HMAC whose size fixes the MAC length. Both
 * the byte-array and stream paths take IVs from GetIV and fresh MAC objects from CreateMAC. The
 * MAC covers the ciphertext alone. Byte-array UnProtect checks the MAC before decrypting; the
 * stream UnProtect checks it after decrypting everything into memory. EncryptBlock and SetIV give
 * a separate single-block ECB path and an IV override.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

using Common;

using Security.Exceptions;
using Security.Interfaces;

namespace Security.Protection
{
    public class AesCbcHmacSha256Encryption : ProtectionBase, IProtocolProtection, ISecurityStreamProtectionSetup
    {
        /// <summary>
        /// Cipher template built by SetKey; IVLength and BlockSize read its BlockSize, so they
        /// throw a null reference until SetKey has run.
        /// </summary>
        Aes _aes;
        byte[] _key;
        /// <summary>
        /// Read only for its HashSize, which fixes the trailing MAC length; the actual MACs come
        /// from fresh instances made by CreateMAC.
        /// </summary>
        HMAC _ehmac;
        ISymmetricKeyStaticIV _ivsource;
        /// <summary>
        /// IV set through SetIV; while non-null, GetIV returns this same array on every call, ahead
        /// of _ivsource and the random generator.
        /// </summary>
        byte[] _staticiv;

        /// <summary>
        /// Built on the first EncryptBlock call with whatever _key holds then; the Lazy keeps that
        /// instance, so a later SetKey does not rekey it.
        /// </summary>
        readonly Lazy<Aes> _aesecb;

        const int BufferSize = 8192;

        int IVLength
        {
            // BlockSize is in bits, so AES's 128 bits become 16 bytes.
            get { return (_aes.BlockSize >> 3); }
        }

        int MACLength
        {
            get { return (_ehmac.HashSize >> 3); }
        }

        public override int BlockSize
        {
            get { return (_aes.BlockSize >> 3); }
        }

        public override int KeyLength
        {
            get { return 32; }
        }

        public bool IsRandomAccessSupported
        {
            get { return false; }
        }

        public AesCbcHmacSha256Encryption()
        {
            _aesecb = new Lazy<Aes>(ValidateAesEcb);
        }

        [Conditional("VERBOSE")]
        void Trace(string format, params object[] args)
        {
            Log.Debug("[" + this.GetType().Name + "] " + format, args);
        }

        Aes ValidateAesEcb()
        {
            Aes ecb = Aes.Create();
            ecb.Mode = CipherMode.ECB;
            ecb.Padding = PaddingMode.None;
            ecb.Key = _key;
            return ecb;
        }

        public virtual void SetKey(object argument)
        {
            _key = GetKeyFromArgument(argument);
            _aes = Aes.Create();
            _aes.Mode = CipherMode.CBC;
            _aes.Padding = PaddingMode.PKCS7;

            // Key arguments that also carry a static IV become the IV source for GetIV; any other
            // argument leaves it null.
            _ivsource = argument as ISymmetricKeyStaticIV;

            _ehmac = HMAC.Create();
        }

        public byte[] Protect(byte[] plain)
        {
            byte[] iv = GetIV();
            byte[] ciphered;
            byte[] mac;

            using (var encryptor = _aes.CreateEncryptor(_key, iv))
            {
                // PKCS7 always adds padding, so 20 plaintext bytes become 32 ciphertext bytes and
                // 32 become 48.
                var text = encryptor.TransformFinalBlock(plain, 0, plain.Length);

                using (var hmac = CreateMAC())
                {
                    // Only the ciphertext is hashed, not the IV.
                    hmac.TransformFinalBlock(text, 0, text.Length);
                    mac = hmac.Hash;
                }

                using (var output = new MemoryStream())
                {
                    output.Write(iv);
                    output.Write(text);
                    output.Write(mac);
                    ciphered = output.ToArray();
                }
            }

            return ciphered;
        }

        public byte[] UnProtect(byte[] enciphered)
        {
            if (enciphered == null)
            {
                throw new ArgumentNullException();
            }
            if (enciphered.Length < (IVLength + MACLength))
            {
                throw new SecuritySerializationException("E2785-18: protected input data is too short.");
            }

            byte[] iv = new byte[IVLength];
            Array.Copy(enciphered, 0, iv, 0, iv.Length);

            byte[] text;
            byte[] mac;
            // Ciphertext length between IV and MAC: 80 input bytes with a 16-byte IV and a 32-byte
            // MAC leave ciphertext at offsets 16 to 47 and the MAC at 48 to 79.
            int length = enciphered.Length - IVLength - MACLength;
            mac = new byte[MACLength];
            Array.Copy(enciphered, IVLength + length, mac, 0, MACLength);

            using (var hmac = CreateMAC())
            {
                hmac.TransformFinalBlock(enciphered, IVLength, length);
                text = hmac.Hash;
            }

            /// validate.
            if (new ByteArrayComparer().Compare(text, mac) != 0)
            {
                // Thrown when the comparer reports any difference, before decryption runs, so a
                // mismatched input is not decrypted.
                throw new SecurityProtocolException("E3743-05: data protection MAC error.");
            }

            byte[] plain;
            using (var aes = _aes.CreateDecryptor(_key, iv))
            {
                // Decrypts straight from the ciphertext span of the input array; the decryptor
                // strips the PKCS7 padding.
                plain = aes.TransformFinalBlock(enciphered, IVLength, length);
            }

            return plain;
        }

        public Stream Protect(Stream stream, StreamProtectOptions options = null)
        {
            byte[] iv = GetIV();
            byte[] mac;

            using (var aes = _aes.CreateEncryptor(_key, iv))
            {
                var hmac = CreateMAC();

                MemoryStream output = new MemoryStream();
                // The IV goes first and unencrypted, so UnProtect can read it before anything
                // else.
                output.Write(iv);

                var protectbuffer = new ProtectionBuffer(BufferSize);

                while (true)
                {
                    protectbuffer
                        .Read(stream, 0)
                        .Transform(aes)
                        .MAC(hmac)
                        .Write(output);

                    // Once the buffer reports its last block, one more transform, MAC and write
                    // pass runs before the loop ends.
                    if (protectbuffer.IsLastBlock)
                    {
                        protectbuffer.Transform(aes);
                        protectbuffer.MAC(hmac);
                        protectbuffer.Write(output);
                        break;
                    }
                }

                mac = hmac.Hash;

                output.Write(mac);

                // Rewound so the caller reads IV, ciphertext and MAC from the start; the whole
                // result is held in memory.
                output.Position = 0;
                return output;
            }
        }

        public Stream UnProtect(Stream stream, StreamProtectOptions options = null)
        {
            // The length check and remaining count use the stream's total Length, which matches
            // the data only when reading starts at position 0.
            long length = stream.Length;
            if (length < (IVLength + MACLength))
            {
                throw new SecuritySerializationException("E2785-19: protected input data is too short.");
            }

            byte[] iv = new byte[IVLength];
            stream.Read(iv, 0, iv.Length);

            var hmac = CreateMAC();
            var aes = _aes.CreateDecryptor(_key, iv);

            MemoryStream output = new MemoryStream();

            var remaining = length - IVLength - MACLength;
            var protectbuffer = new ProtectionBuffer(BufferSize);

            // Each chunk is hashed before it is decrypted, mirroring Protect, which hashes after
            // encrypting, so both sides MAC the same ciphertext bytes.
            while (remaining > 0)
            {
                protectbuffer
                    .Read(stream, remaining)
                    .MAC(hmac)
                    .Transform(aes)
                    .Write(output);

                // Counts down by what the buffer took this round, so the loop stops before the
                // trailing MAC bytes.
                remaining -= protectbuffer.BytesAvailable;
            }
            // Final pass handles whatever the buffer still holds after the loop.
            protectbuffer
                .MAC(hmac)
                .Transform(aes)
                .Write(output);

            byte[] mac = hmac.Hash;

            byte[] received = new byte[MACLength];
            // The MAC trailer is read after all ciphertext, so a mismatch throws only after the
            // plaintext was produced, and that output is then dropped.
            stream.Read(received, 0, received.Length);

            ByteArrayComparer comparer = new ByteArrayComparer();
            if (!comparer.Equals(received, mac))
            {
                throw new Exception("MAC error.");
            }
            output.Position = 0;
            return output;
        }

        byte[] GetIV()
        {
            byte[] iv;
            // Priority is the static IV from SetIV, then the key's IV source, then a random IV;
            // the last two give a new array per call.
            if (_staticiv == null)
            {
                iv = new byte[IVLength];
                if (_ivsource == null)
                {
                    var rng = RandomNumberGenerator.Create();
                    rng.GetBytes(iv);
                }
                else
                {
                    _ivsource.GetIV(iv);
                }
            }
            else
            {
                iv = _staticiv;
            }
            return iv;
        }

        HashAlgorithm CreateMAC()
        {
            var hmac = HMAC.Create();
            // The MAC key is the same array as the cipher key.
            hmac.Key = _key;
            return hmac;
        }

        #region [IMultiTargetEncryption]
        public byte[] EncryptBlock(byte[] counter)
        {
            // ECB without padding encrypts each 16-byte block on its own, so the input length must
            // be a multiple of 16.
            using (var engine = _aesecb.Value.CreateEncryptor())
            {
                return engine.TransformFinalBlock(counter, 0, counter.Length);
            }
        }

        public void SetIV(byte[] iv)
        {
            // The array is stored as given, with no length check here.
            _staticiv = iv;
        }
        #endregion
    }
}
