using System;
using System.IO;

using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Algorithms;
using Security.Interfaces.Protection;

namespace Security.Protection.Streams
{
    /// <summary>
    /// Reads the plain form of a protected input (see ProtectStream): opens the key stream from the IV at
    /// the start, holds back the tag at the end, and checks the tag when the content ends.
    /// </summary>
    public class UnProtectStream : Stream
    {
        private const int BufferSize = 8192;

        private readonly Stream _input;
        private readonly IKeyStreamFactory _factory;
        private readonly IStreamProtectionSupport _support;
        private readonly StreamProtectOptions _options;
        private readonly int _blocksize;
        private readonly int _tagsize;
        private IKeyStream _keystream;
        private IGHASH _ghash;
        private byte[] _hashblock;
        private int _hashcount;
        private long _contentlength;
        private byte[] _lookahead;
        private int _lacount;
        private bool _eof;
        private bool _finished;
        private long _position;
        private readonly long _inputstart;

        /// <exception cref="ArgumentException">the factory is no stream protection.</exception>
        /// <exception cref="NotSupportedException">the options omit the IV.</exception>
        public UnProtectStream(IKeyStreamFactory factory, Stream input, StreamProtectOptions options = null)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _input = input ?? throw new ArgumentNullException(nameof(input));
            _options = options ?? new StreamProtectOptions();
            if (_options.OmitIV)
            {
                throw new NotSupportedException("E2290-12: a protected stream carries the IV of its key stream.");
            }
            _support = factory as IStreamProtectionSupport ??
                throw new ArgumentException($"E2290-14: [{factory}] does not support stream protection.");
            _blocksize = _support.BlockSize;
            _tagsize = _options.OmitTag ? 0 : _blocksize;
            _inputstart = _input.CanSeek ? _input.Position : 0;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// The length of the plain content, where the input can tell its own length.
        /// </summary>
        public override long Length
        {
            get
            {
                if (!_input.CanSeek)
                {
                    throw new NotSupportedException();
                }
                return Math.Max(0, _input.Length - _inputstart - _blocksize - _tagsize);
            }
        }
        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        /// <exception cref="SecuritySerializationException">the input is too short or its header is not of this key.</exception>
        private void Start()
        {
            byte[] iv = new byte[_blocksize];
            if (ReadFully(iv, 0, iv.Length) != iv.Length)
            {
                throw new SecuritySerializationException("E2290-15: protected stream is too short.");
            }
            _keystream = _factory.OpenKeyStream(iv);
            _ghash = _support.CreateGHASH();
            _ghash.WriteAuthenticationData(iv);
            _hashblock = new byte[_blocksize];
            _lookahead = new byte[_tagsize + BufferSize];
        }

        private int ReadFully(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = _input.Read(buffer, offset + total, count - total);
                if (n <= 0)
                {
                    break;
                }
                total += n;
            }
            return total;
        }

        /// <exception cref="ProtectionException">the tag does not match the content.</exception>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_finished || (count == 0))
            {
                return 0;
            }
            if (_keystream == null)
            {
                Start();
            }

            while (!_eof && (_lacount < _lookahead.Length))
            {
                int n = _input.Read(_lookahead, _lacount, _lookahead.Length - _lacount);
                if (n <= 0)
                {
                    _eof = true;
                    break;
                }
                _lacount += n;
                if (_lacount - _tagsize >= count)
                {
                    break;
                }
            }

            int release = Math.Min(count, _lacount - _tagsize);
            if (release > 0)
            {
                Array.Copy(_lookahead, 0, buffer, offset, release);
                Hash(buffer, offset, release);
                _keystream.Transform(buffer, offset, release);
                Array.Copy(_lookahead, release, _lookahead, 0, _lacount - release);
                _lacount -= release;
                _position += release;
                return release;
            }

            if (!_eof)
            {
                return 0;
            }
            if (_lacount < _tagsize)
            {
                throw new SecuritySerializationException("E2290-15: protected stream is too short.");
            }
            Finish();
            return 0;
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

        private void Finish()
        {
            _finished = true;
            if (_hashcount > 0)
            {
                _ghash.Write(_hashblock, 0, _hashcount);
                _hashcount = 0;
            }
            if (_tagsize == 0)
            {
                return;
            }
            byte[] tag = _ghash.ComputeTag(_keystream.GetTagKey(_contentlength));
            int diff = 0;
            for (int i = 0; i < _tagsize; i++)
            {
                diff |= tag[i] ^ _lookahead[i];
            }
            if (diff != 0)
            {
                throw new ProtectionException("E2290-09: protected stream authentication tag mismatch.");
            }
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
