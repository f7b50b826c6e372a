/*
 * Supplies cryptographic random bytes and uniform BigIntegers from one shared
 * RandomNumberGenerator, using rejection sampling for ranges.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Security.Foundation
{
    public class RandomSource
    {
        private static RandomNumberGenerator _rnd = RandomNumberGenerator.Create();
        public static void GetBytes(byte[] bytes) => _rnd.GetBytes(bytes);
        /// <summary>
        /// Returns values in [min, max) with max excluded: for min 0 and max 10, v falls in 0..255,
        /// mod = 25, values from 250 up are redrawn, and v/25 lands in 0..9.
        /// </summary>
        public static BigInteger GetRandomInRange(BigInteger min, BigInteger max)
        {
            var range = max - min;
            var nbits = (int)Math.Floor(BigInteger.Log(range, 2)) + 1;
            var nbytes = (nbits + 7) / 8;
            nbits = 8 * nbytes;
            var ceiling = BigInteger.Pow(2, nbits) - 1;
            BigInteger r;
            while (true)
            {
                var buf = new byte[nbytes + 1];
                _rnd.GetBytes(buf);
                // Clearing the extra top byte keeps v non-negative.
                buf[nbytes] = 0;
                var v = new BigInteger(buf);
                if (v == ceiling) continue;
                var mod = BigInteger.DivRem(ceiling, range, out var remainder);
                if (v < (ceiling - remainder))
                {
                    r = min + (v / mod);
                    break;
                }
            }
            return r;
        }
    }
}
