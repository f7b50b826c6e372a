using System;
using System.IO;
using System.Security.Cryptography;

namespace Security.Protection
{
    /// <summary>
    /// A buffer that carries a stream through a block cipher and a MAC piece by piece: Read takes the next
    /// piece, Transform runs the cipher over it (holding back a partial or last block for the final block),
    /// MAC hashes the piece as it stands, Write sends it on. Called with no new piece, Transform and MAC
    /// finish their transform (once); MAC also finishes on the piece of the final block.
    /// </summary>
    public class ProtectionBuffer
    {
        private readonly byte[] _read;
        private byte[] _data;
        private int _count;
        private byte[] _carry;
        private int _carrycount;
        private bool _transformdone;
        private bool _macdone;
        private bool _haspiece;

        /// <summary>
        /// Bytes taken by the last Read.
        /// </summary>
        public int BytesAvailable { get; private set; }

        /// <summary>
        /// Set when Read met the end of its stream.
        /// </summary>
        public bool IsLastBlock { get; private set; }

        public ProtectionBuffer(int size)
        {
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            _read = new byte[size];
            _data = new byte[0];
            _carry = new byte[0];
        }

        /// <summary>
        /// Reads the next piece; remaining limits it where it is above zero.
        /// </summary>
        public ProtectionBuffer Read(Stream stream, long remaining)
        {
            int want = _read.Length;
            if ((remaining > 0) && (remaining < want))
            {
                want = (int)remaining;
            }
            int n = 0;
            while (n < want)
            {
                int r = stream.Read(_read, n, want - n);
                if (r <= 0)
                {
                    IsLastBlock = true;
                    break;
                }
                n += r;
            }
            if (n == 0)
            {
                IsLastBlock = true;
            }
            BytesAvailable = n;
            _data = new byte[n];
            Array.Copy(_read, _data, n);
            _count = n;
            _haspiece = n > 0;
            return this;
        }

        public ProtectionBuffer Transform(ICryptoTransform transform)
        {
            if (_transformdone)
            {
                return this;
            }

            byte[] input = new byte[_carrycount + _count];
            Array.Copy(_carry, 0, input, 0, _carrycount);
            Array.Copy(_data, 0, input, _carrycount, _count);

            if (!_haspiece)
            {
                /// no new piece: the final block.
                _data = transform.TransformFinalBlock(input, 0, input.Length);
                _count = _data.Length;
                _carry = new byte[0];
                _carrycount = 0;
                _transformdone = true;
                return this;
            }

            int bs = transform.InputBlockSize;
            int held = input.Length % bs;
            if (held == 0)
            {
                held = bs;
            }
            int whole = input.Length - held;

            byte[] output = new byte[whole + transform.OutputBlockSize];
            int produced = whole > 0 ? transform.TransformBlock(input, 0, whole, output, 0) : 0;

            _carry = new byte[held];
            Array.Copy(input, whole, _carry, 0, held);
            _carrycount = held;

            _data = new byte[produced];
            Array.Copy(output, _data, produced);
            _count = produced;
            return this;
        }

        public ProtectionBuffer MAC(HashAlgorithm mac)
        {
            if (_macdone)
            {
                return this;
            }
            if (_transformdone || !_haspiece)
            {
                mac.TransformFinalBlock(_data, 0, _count);
                _macdone = true;
            }
            else if (_count > 0)
            {
                mac.TransformBlock(_data, 0, _count, null, 0);
            }
            return this;
        }

        public ProtectionBuffer Write(Stream output)
        {
            if (_count > 0)
            {
                output.Write(_data, 0, _count);
            }
            _count = 0;
            _haspiece = false;
            return this;
        }
    }
}
