using System;

namespace Security.Algorithms.GHASH
{
    /// <summary>
    /// An element of GF(2^128) in the bit order of GCM: Add and Multiply change this element and return it.
    /// </summary>
    /// <remarks>
    /// See NIST-38d/6.3
    /// </remarks>
    public class GF128Element
    {
        /// <summary>
        /// R = 11100001 || 0^120, the reduction of the field polynomial.
        /// </summary>
        private const ulong R = 0xE100000000000000UL;

        private ulong _hi;
        private ulong _lo;

        public GF128Element()
        {
        }

        /// <summary>
        /// Takes up to 16 bytes; a shorter block is padded with zero bytes.
        /// </summary>
        /// <exception cref="ArgumentException">more than 16 bytes.</exception>
        public GF128Element(byte[] data, int offset, int count)
        {
            if (count > 16)
            {
                throw new ArgumentException("E2290-11: GF(2^128) element takes at most 16 bytes.");
            }
            byte[] block = new byte[16];
            Array.Copy(data, offset, block, 0, count);
            _hi = ReadUInt64(block, 0);
            _lo = ReadUInt64(block, 8);
        }

        public byte[] Value
        {
            get
            {
                byte[] value = new byte[16];
                WriteUInt64(_hi, value, 0);
                WriteUInt64(_lo, value, 8);
                return value;
            }
        }

        /// <summary>
        /// Addition in the field: exclusive or.
        /// </summary>
        public GF128Element Add(GF128Element other)
        {
            _hi ^= other._hi;
            _lo ^= other._lo;
            return this;
        }

        /// <summary>
        /// Multiplication in the field (NIST-38d, algorithm 1).
        /// </summary>
        public GF128Element Multiply(GF128Element other)
        {
            ulong zhi = 0, zlo = 0;
            ulong vhi = other._hi, vlo = other._lo;

            for (int i = 0; i < 128; i++)
            {
                ulong x = i < 64 ? _hi : _lo;
                if (((x >> (63 - (i & 63))) & 1) != 0)
                {
                    zhi ^= vhi;
                    zlo ^= vlo;
                }
                bool lsb = (vlo & 1) != 0;
                vlo = (vlo >> 1) | (vhi << 63);
                vhi >>= 1;
                if (lsb)
                {
                    vhi ^= R;
                }
            }

            _hi = zhi;
            _lo = zlo;
            return this;
        }

        public override string ToString() => GetType().Name + "(" + _hi.ToString("x16") + _lo.ToString("x16") + ")";

        private static ulong ReadUInt64(byte[] b, int offset)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++)
            {
                v = (v << 8) | b[offset + i];
            }
            return v;
        }

        private static void WriteUInt64(ulong v, byte[] b, int offset)
        {
            for (int i = 7; i >= 0; i--)
            {
                b[offset + i] = (byte)v;
                v >>= 8;
            }
        }
    }
}
