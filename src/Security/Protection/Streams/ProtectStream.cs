using System;
using System.IO;

using Security.Interfaces;
using Security.Interfaces.Algorithms;
using Security.Interfaces.Protection;

namespace Security.Protection.Streams
{
    /// <summary>
    /// Reads the protected form of its input: the IV of a new key stream, the content combined with the key
    /// stream, and a GHASH tag over IV and enciphered content, masked with the key block after the content.
    /// </summary>
    public class ProtectStream : Stream
    {
        private readonly Stream _input;
        private readonly IKeyStream _keystream;
        private readonly IGHASH _ghash;
        private readonly StreamProtectOptions _options;
        private readonly int _blocksize;
        private readonly byte[] _hashblock;
        private int _hashcount;
        private long _contentlength;
        private byte[] _pending;
        private int _pendingoffset;
        private bool _finished;
        private long _position;

        /// <exception cref="ArgumentException">the factory is no stream protection.</exception>
        /// <exception cref="NotSupportedException">the options omit the IV.</exception>
        public ProtectStream(IKeyStreamFactory factory, Stream input, StreamProtectOptions options = null)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            _input = input ?? throw new ArgumentNullException(nameof(input));
            _options = options ?? new StreamProtectOptions();
            if (_options.OmitIV)
            {
                throw new NotSupportedException("E2290-12: a protected stream carries the IV of its key stream.");
            }
            var support = factory as IStreamProtectionSupport ??
                throw new ArgumentException($"E2290-14: [{factory}] does not support stream protection.");

            _blocksize = support.BlockSize;
            _keystream = factory.CreateKeyStream();
            _ghash = support.CreateGHASH();
            _ghash.WriteAuthenticationData(_keystream.IV);
            _hashblock = new byte[_blocksize];
            _pending = (byte[])_keystream.IV.Clone();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (true)
            {
                if ((_pending != null) && (_pendingoffset < _pending.Length))
                {
                    int n = Math.Min(count, _pending.Length - _pendingoffset);
                    Array.Copy(_pending, _pendingoffset, buffer, offset, n);
                    _pendingoffset += n;
                    _position += n;
                    return n;
                }
                if (_finished || (count == 0))
                {
                    return 0;
                }

                int read = _input.Read(buffer, offset, count);
                if (read > 0)
                {
                    _keystream.Transform(buffer, offset, read);
                    Hash(buffer, offset, read);
                    _position += read;
                    return read;
                }

                _finished = true;
                _pending = Finish();
                _pendingoffset = 0;
            }
        }

        private void Hash(byte[] data, int offset, int count)
        {
            _contentlength += count;
            while (count > 0)
            {
                int n = Math.Min(count, _blocksize - _hashcount);
                Array.Copy(data, offset, _hashblock, _hashcount, n);
                _hashcount += n;
                offset += n;
                count -= n;
                if (_hashcount == _blocksize)
                {
                    _ghash.Write(_hashblock, 0, _blocksize);
                    _hashcount = 0;
                }
            }
        }

        private byte[] Finish()
        {
            if (_hashcount > 0)
            {
                _ghash.Write(_hashblock, 0, _hashcount);
                _hashcount = 0;
            }
            if (_options.OmitTag)
            {
                return null;
            }
            return _ghash.ComputeTag(_keystream.GetTagKey(_contentlength));
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _input.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
