/*
 * Builds GCM-style protection on a single AES-ECB block cipher: SetKey creates the encryptor and
 * the hash subkey H by encrypting a zero block. ProtectStream and UnProtectStream receive this
 * object to do the streaming work. The byte-array overloads just run the stream overloads through
 * memory streams. AesKeyStream produces a counter-mode keystream whose counter base is carried as
 * an encrypted IV holding a 4-byte check value. A wrong key or damaged IV is therefore normally
 * caught when the keystream is opened. Key-dependent state is guarded by _syncroot.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Security.Algorithms.GHASH;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Algorithms;
using Security.Interfaces.Protection;
using Security.Metadata;
using Common;
using Security.Protection.Streams;

namespace Security.Protection
{
    [ObjectFactory(Algorithm.Protection_AES_GCM)]
    public class AesGcmEncryption : ProtectionBase, IProtocolProtection, IStreamProtectionSupport, ISecurityStreamProtectionSetup, IKeyStreamFactory
    {
        /// <summary>
        /// ECB without padding, so each call transforms exactly one raw block; chaining and
        /// counters are handled by callers.
        /// </summary>
        readonly Aes _aes;

        readonly int _blocksize;

        ICryptoTransform _encrypt;
        ICryptoTransform _decrypt;
        byte[] _keymat;
        /// <summary>
        /// Hash subkey, the encryption of an all-zero block under the current key; it feeds GHASH
        /// and ID.
        /// </summary>
        byte[] _h;
        /// <summary>
        /// IV queued by SetIV; GenerateIV hands it out once and then clears it.
        /// </summary>
        byte[] _nextiv;

        /// <summary>
        /// Default options used when callers pass none; set only for keys that ask to omit both IV
        /// and tag.
        /// </summary>
        StreamProtectOptions _options;

        readonly object _syncroot = new object();

        public int BlockSizeExponent
        {
            // Base-two logarithm of the 16-byte block size (2^4 = 16).
            get => 4;
        }

        public override int BlockSize
        {
            get { return _blocksize; }
        }

        public override int KeyLength { get { return 32; } }

        public int TagSize
        {
            get
            {
                return BlockSize;
            }
        }

        public virtual bool IsRandomAccessSupported
        {
            get => false;
        }

        public string ID
        {
            get
            {
                // Null before SetKey; afterwards it depends only on the key, since H does.
                return _h?.ToSHA256()?.To7String();
            }
        }

        public AesGcmEncryption()
        {
            /// blocksize is 128 for aes
            _aes = Aes.Create();
            _aes.Mode = CipherMode.ECB;
            _aes.Padding = PaddingMode.None;

            this._blocksize = _aes.BlockSize >> 3;
        }

        public override string ToString()
        {
            if (_encrypt != null)
            {
                return $"{GetType().Name}({_h.ToSHA256().To7String()})";
            }
            else
            {
                return GetType().Name;
            }
        }

        public void SetKey(object argument)
        {
            lock (_syncroot)
            {
                this._keymat = GetKeyFromArgument(argument);
                // ECB ignores the IV argument; the zero block only satisfies the API.
                this._encrypt = _aes.CreateEncryptor(_keymat, new byte[16]);

                // EncryptBlock takes _syncroot again, which is fine because a C# lock is
                // re-entrant on the same thread.
                this._h = this.EncryptBlock(new byte[16]);

                ISymmetricKeyStaticIV ivwrap = argument as ISymmetricKeyStaticIV;
                if (ivwrap != null)
                {
                    // The static IV must be exactly one block, because SetIV rejects any other
                    // length.
                    byte[] iv = new byte[BlockSize];
                    ivwrap.GetIV(iv);
                    SetIV(iv);
                }

                if (argument is ISymmetricKeyWithNoIVATAG)
                {
                    this._options = new StreamProtectOptions() { OmitIV = true, OmitTag = true };
                }
            }
        }

        public byte[] Protect(byte[] plain)
        {
            Validate();

            using (var input = new MemoryStream(plain))
            using (var enciphered = new MemoryStream())
            {
                Protect(input).CopyTo(enciphered);
                return enciphered.ToArray();
            }
        }

        public byte[] UnProtect(byte[] enciphered)
        {
            Validate();

            using (var memory = new MemoryStream())
            {
                var input = new MemoryStream(enciphered);
                UnProtect(input).CopyTo(memory);
                return memory.ToArray();
            }
        }

        public Stream Protect(Stream input, StreamProtectOptions options = null)
        {
            // Explicit options win; otherwise the key-derived defaults are used, which may still
            // be null.
            options = options ?? _options;
            return new ProtectStream(this, input, options);
        }

        public Stream UnProtect(Stream input, StreamProtectOptions options = null)
        {
            options = options ?? _options;
            return new UnProtectStream(this, input, options);
        }

        #region [IMultiTargetEncryption]
        public byte[] EncryptBlock(byte[] block)
        {
            lock (_syncroot)
            {
                var encryptor = this._encrypt ??
                    throw new InvalidOperationException($"E2290-07: protection [{this?.ToString()}] key was not set.");

                byte[] output = new byte[BlockSize];
                // Exactly BlockSize bytes are taken from the start of block; longer input is
                // ignored and shorter input makes the transform throw.
                encryptor.TransformBlock(block, 0, BlockSize, output, 0);
                return output;
            }
        }

        public byte[] DecryptBlock(byte[] block)
        {
            byte[] output = new byte[BlockSize];

            lock (_syncroot)
            {
                if (this._decrypt == null)
                {
                    // Created on first use from the key material, so DecryptBlock needs SetKey
                    // first.
                    _decrypt = _aes.CreateDecryptor(_keymat, new byte[BlockSize]);
                }

                this._decrypt.TransformBlock(block, 0, BlockSize, output, 0);
            }

            return output;
        }

        public void SetIV(byte[] iv)
        {
            if ((iv == null) || (iv.Length != BlockSize))
            {
                throw new ArgumentException("E2290-06: protection requires initialization vector.");
            }

            this._nextiv = iv;
        }

        IGHASH IStreamProtectionSupport.CreateGHASH()
        {
            return GHASHFactory.Create(_h);
        }

        public virtual byte[] GenerateIV()
        {
            byte[] iv;
            if (this._nextiv == null)
            {
                // With nothing queued, each call yields a fresh random 16-byte IV.
                iv = new byte[BlockSize];
                var rng = RandomNumberGenerator.Create();
                rng.GetBytes(iv);
            }
            else
            {
                iv = this._nextiv;
                this._nextiv = null;
            }
            return iv;
        }

        private void Validate()
        {
            // Only the byte-array overloads call this check.
            if (_encrypt == null)
            {
                throw new InvalidOperationException("encryption key was not set.");
            }
        }
        #endregion

        #region [IStreamProtectionSupport]
        public IKeyStream CreateKeyStream()
        {
            return new AesKeyStream(this).Create();
        }

        public IKeyStream OpenKeyStream(byte[] iv)
        {
            return new AesKeyStream(this).Initialize(iv);
        }
        #endregion
    }

    internal class AesKeyStream : KeyStream
    {
        /// <summary>
        /// Check value written into the last 4 bytes of the counter base and verified in
        /// Initialize.
        /// </summary>
        static int _magic = 1598496683;
        byte[] _counterbase;
        AesGcmEncryption _parent;

        public override int BlockSize
        {
            get => _parent.BlockSize;
        }

        public AesKeyStream(AesGcmEncryption parent)
        {
            _parent = parent;
        }

        public KeyStream Create()
        {
            _counterbase = new byte[this.BlockSize];

            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            rng.GetBytes(this._counterbase);

            /// for initialization vector, leave only 4 bytes as checker.
            Array.Copy(BitConverter.GetBytes(_magic), 0, this._counterbase, (this.BlockSize - 4), 4);
            // The first 12 bytes stay random and the last 4 hold _magic in BitConverter's byte
            // order; only the encrypted block is kept as the IV.
            this.IV = this._parent.EncryptBlock(this._counterbase);
            return this;
        }

        public KeyStream Initialize(byte[] iv)
        {
            this.IV = iv;

            // Decrypting the IV recovers the counter base; a wrong key or altered IV gives random
            // bytes whose last 4 almost never equal _magic.
            this._counterbase = _parent.DecryptBlock(iv);
            if (BitConverter.ToInt32(this._counterbase, BlockSize - 4) != _magic)
            {
                throw new SecuritySerializationException($"E2146-33: security header integrity validation error [{this.GetType().Name}].");
            }

            return this;
        }

        protected override void CalculateBlock(byte[] buffer)
        {
            /// counter mode.
            long ctr = 1 + this.Position / this.BlockSize;

            // The counter for the block holding Position starts at 1, so positions 0 to 15 use
            // base plus 1 and positions 32 to 47 use base plus 3.
            Array.Copy(this._counterbase, buffer, this.BlockSize);
            CounterModeOperation.Add(buffer, ctr);

            /// then encrypt it.
            byte[] enciphered = this._parent.EncryptBlock(buffer);

            // The encrypted base-plus-counter block overwrites buffer as the keystream for that
            // block.
            Array.Copy(enciphered, buffer, enciphered.Length);
        }
    }
}
