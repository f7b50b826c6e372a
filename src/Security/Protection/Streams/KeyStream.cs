using System;

namespace Security.Protection.Streams
{
    /// <summary>
    /// Base of the key streams: a derived class computes the key block that holds Position; the base combines
    /// data with the blocks.
    /// </summary>
    public abstract class KeyStream : IKeyStream
    {
        private byte[] _block;
        private long _blockindex = -1;

        public byte[] IV { get; protected set; }

        public abstract int BlockSize { get; }

        public long Position { get; set; }

        /// <summary>
        /// Fills buffer with the key block that holds Position.
        /// </summary>
        protected abstract void CalculateBlock(byte[] buffer);

        public void Transform(byte[] buffer, int offset, int count)
        {
            int bs = BlockSize;
            for (int i = 0; i < count; i++)
            {
                long index = Position / bs;
                if ((_block == null) || (index != _blockindex))
                {
                    _block = _block ?? new byte[bs];
                    CalculateBlock(_block);
                    _blockindex = index;
                }
                buffer[offset + i] ^= _block[Position % bs];
                Position++;
            }
        }

        public byte[] GetTagKey(long contentlength)
        {
            int bs = BlockSize;
            long saved = Position;
            try
            {
                Position = ((contentlength + bs - 1) / bs) * bs;
                byte[] key = new byte[bs];
                CalculateBlock(key);
                return key;
            }
            finally
            {
                Position = saved;
            }
        }

        public override string ToString() => GetType().Name + "(" + (IV == null ? "" : BitConverter.ToString(IV, 0, Math.Min(4, IV.Length))) + ")";
    }
}
