/*
 * A top-level GHASH hasher that owns the hash subkey H and produces the tag. Authentication data
 * and content are accumulated as 16-byte blocks. ComputeTag then folds in a block holding both bit
 * lengths and XORs the result with ktag when one is given.
 */
using Security.Interfaces.Algorithms;
using System;
using Common;
using System.Linq;

namespace Security.Algorithms.GHASH
{
    /// <remarks>
    /// See NIST-38d/6.4
    /// </remarks>
    public class GHASHRoot : GHASHBase, IGHASH
    {
        private readonly GF128Element _h;
        private long _authdatalength;
        public override GF128Element H => _h;
        public GHASHRoot(byte[] h)
        {
            // Only the first 16 bytes of h are used.
            _h = new GF128Element(h, 0, BlockSize);
            Initialize();
        }
        public IGHASHChild CreateChild()
        {
            return new GHASHChild(this);
        }
        public void WriteAuthenticationData(byte[] data)
        {
            // A null argument is treated as empty, so nothing is accumulated and a length of 0 is
            // recorded.
            data = data != null ? data : new byte[0];
            AccumulateDataSection(data, 0, data.Length);
            // Assigned rather than added, so after several calls only the last data's length is
            // recorded.
            _authdatalength = data.Length;
        }
        public byte[] ComputeTag(byte[] ktag)
        {
            byte[] s = new byte[BlockSize];
            // Bytes 0–7 hold the authentication data length in bits and bytes 8–15 the content
            // length in bits, both big-endian on little-endian machines after Reverse; for
            // example, 20 bytes of authentication data gives 160, stored as 00 00 00 00 00 00 00
            // A0.
            Array.Copy(
                System.BitConverter.GetBytes(_authdatalength * 8).Reverse().ToArray(),
                0,
                s,
                0,
                8);
            Array.Copy(
                System.BitConverter.GetBytes(ContentLength * 8).Reverse().ToArray(),
                0,
                s,
                8,
                8);
            Accumulate(new GF128Element(s, 0, BlockSize));
            // Cloned so that the XOR doesn't change the accumulator.
            byte[] gt = (byte[])Accumulator.Value.Clone();
            // Without ktag, the raw GHASH value is returned.
            if (ktag != null)
            {
                gt.Xor(ktag);
            }
            return gt;

        }
    }
}
