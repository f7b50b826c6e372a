/*
 * Holds the running GHASH state that root and child hashers share: a GF(2^128) accumulator, a
 * block count and a byte count of content. Each write is split into 16-byte blocks. Each block is
 * added into the accumulator, and the sum is multiplied by the subclass's H. Subclasses call
 * Initialize in their constructors to create the accumulator before any write.
 */
using System;

namespace Security.Algorithms.GHASH
{
    public abstract class GHASHBase 
    {
        private GF128Element _a;
        private int _blockcount;
        protected long _contentlength;
        public abstract GF128Element H { get; }
        public GF128Element Accumulator => _a;
        public int BlockSize => 16;
        public int BlockCount => _blockcount;
        public long ContentLength => _contentlength;
        public byte[] Value => _a.Value;
        public GHASHBase()
        {
        }
        public void Write(byte[] data)
        {
            AccumulateDataSection(data, 0, data.Length);
            // Counts bytes written, not blocks; GHASHRoot puts this count into its lengths block.
            AccumulateContentLength(data.Length);
        }
        public void Write(byte[] data, int offset, int count)
        {
            AccumulateDataSection(data, offset, count);
            AccumulateContentLength(count);
        }
        /// <exception cref="ArgumentNullException">May be thrown.</exception>
        public void Write(Interfaces.Algorithms.IGHASHChild other)
        {
            // Only GHASHBase children fit the cast, and a null other reaches the throw.
            GHASHBase child = (GHASHBase)other ?? throw new ArgumentNullException();
            AccumulateChild(child.Accumulator, child.BlockCount);
            _contentlength += child.ContentLength;
        }
        protected void Initialize()
        {
            _a = new GF128Element();
        }
        protected void AccumulateDataSection(byte[] data, int offset, int count)
        {
            int i;
            int lim = count;
            int bs = BlockSize;
            // Whole blocks come first; for example, count 40 gives blocks at offsets 0 and 16,
            // then a final 8-byte partial element at 32.
            for (i = 0; i + bs <= lim; i += bs)
            {
                Accumulate(new GF128Element(data, offset + i, bs));
            }
            if (i < lim)
            {
                Accumulate(new GF128Element(data, offset + i, lim - i));
            }
        }
        private void AccumulateContentLength(int length)
        {
            _contentlength += length;
        }
        protected void Accumulate(GF128Element c)
        {
            // The GHASH step: the block is added to the accumulator and the result is multiplied
            // by H.
            _a.Add(c).Multiply(H);
            _blockcount++;
        }
        protected void AccumulateChild(GF128Element e, int blocks)
        {
            throw new NotSupportedException();
        }
    }
}
