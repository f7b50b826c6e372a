/*
 * Encrypts or decrypts a whole stream with AES in CBC mode with PKCS7 padding, buffering all
 * plaintext in memory. One instance either reads or writes, never both. The first Read decrypts
 * the base stream, or just the given Range, into the buffer and then serves reads from it. Writes
 * only collect plaintext, and Dispose encrypts the buffer into the base stream. The key and the IV
 * are both derived from the content key with SHA-256, so equal content keys always give equal key
 * material.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using Common;

namespace DORLERIA.Streams.Protection
{
    internal class SP4253 : ProtectStream
    {
        protected ProtectionParameters Parameters { get; }

        protected StreamRange Range { get; }

        public SP4253(Stream basestream, ProtectionParameters pp, StreamRange range) : base(basestream)
        {
            Parameters = pp;
            Range = range;
            Check(pp.ContentKey != null, "E4259-25: content-key required.");
            // A range is read by seeking to its offset, so a seekable base stream is required only
            // when a range is given.
            Check(range == null ? true : BaseStream.CanSeek, "E4929-02: seekable stream required.");
            _buffer = CacheStreamManager.Instance.Allocate();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_state == StateCode.Writing)
            {
                // Moving to Flushing before encrypting means a second Dispose does not encrypt
                // again.
                SetState(StateCode.Flushing);
                Protect();
            }
            _buffer.Dispose();
        }

        private void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationException(message);
            }
        }

        private Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        private ICryptoTransform CreateEncryptTransform()
        {
            if (Parameters.ContentKey == null)
            {
                // --- locally create SHA256 key

                _buffer.Position = 0;
                Parameters.ContentKey = _buffer.ToSHA256();
                _buffer.Position = 0;
            }

            var aes = CreateAes();
            // BlockSize is given in bits, and shifting right by 3 turns it into bytes. AES's 128
            // bits give a 16-byte IV.
            int blocksize = aes.BlockSize >> 3;
            var initvector = DeriveInitVector(Parameters.ContentKey, blocksize);
            var keymaterial = DeriveKeyMaterial(Parameters.ContentKey);
            var transform = aes.CreateEncryptor(keymaterial, initvector);
            return transform;
        }

        private ICryptoTransform CreateDecryptTransform()
        {
            Check(Parameters.ContentKey != null, "E4259-19: content-key required.");
            var aes = CreateAes();
            var initvector = DeriveInitVector(Parameters.ContentKey, aes.BlockSize >> 3);
            var keymaterial = DeriveKeyMaterial(Parameters.ContentKey);
            var transform = aes.CreateDecryptor(keymaterial, initvector);
            return transform;
        }

        private byte[] DeriveInitVector(byte[] contentKey, int blocksize)
        {
            // The IV is the first blocksize bytes of a SHA-256 over a fixed prefix plus the
            // content key in Base32.
            return ("--P4253-50--506B7A1D-9494-4E37-8F18-89D632D4C10D--" + contentKey.ToBase32()).ToSHA256().Extract(0, blocksize);
        }

        private static byte[] DeriveKeyMaterial(byte[] contentkey)
        {
            // A different fixed prefix gives a separate value. Its full 32-byte SHA-256 serves as
            // an AES-256 key.
            return ("--P4253-50--70CD50A1-1A98-4295-8425-EF965A6477EA--" + contentkey.ToBase32()).ToSHA256();
        }

        private void SetState(StateCode snew)
        {
            if (_state != snew)
            {
                switch (snew)
                {
                    case StateCode.Reading:
                        // Reading and writing can each begin only from Initial, so a Write after a
                        // Read, or a Read after a Write, throws.
                        Check(_state == StateCode.Initial, "E4254-10: cannot starting reading in " + _state + ".");
                        break;

                    case StateCode.Writing:
                        Check(_state == StateCode.Initial, "E4254-11: cannot starting writing in " + _state + ".");
                        break;
                }
                _state = snew;
                switch (_state)
                {
                    case StateCode.Reading: // --- decrypt source to buffer

                        // Entering Reading decrypts everything up front. Later Read calls only
                        // drain the buffer and return 0 at its end.
                        UnProtect();
                        break;

                    case StateCode.Writing: // --- start without decrypting

                        break;
                }
            }
        }

        private void UnProtect()
        {
            using (var transform = CreateDecryptTransform())
            using (var cs = new CryptoStream(_buffer, transform, CryptoStreamMode.Write, true))
            {
                if (Range != null)
                {
                    BaseStream.Position = Range.Offset;
                    // Decrypts only the Range.Length bytes that start at Range.Offset, not the
                    // whole base stream.
                    BaseStream.CopySection(cs, Range.Length);
                }
                else
                {
                    BaseStream.CopyTo(cs);
                }
                cs.FlushFinalBlock();
            }
            _buffer.Position = 0;
        }

        private void Protect()
        {
            _buffer.Position = 0;
            using (var transform = CreateEncryptTransform())
            using (var cs = new CryptoStream(BaseStream, transform, CryptoStreamMode.Write, true))
            {
                _buffer.CopyTo(cs);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            SetState(StateCode.Writing);
            // Plaintext is only buffered here. Nothing reaches the base stream until Dispose.
            _buffer.Write(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            SetState(StateCode.Reading);
            return _buffer.Read(buffer, offset, count);
        }

        private enum StateCode
        {
            Initial,
            Reading,
            Writing,
            Flushing
        }

        private StateCode _state;
        private readonly MemoryStream _buffer;
    }
}
