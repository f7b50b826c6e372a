/*
 * Describes the field of integers mod P: it derives bit and byte sizes, draws random elements, and
 * computes Legendre symbols and square roots. SquareRoot finds a non-residue, splits P - 1 into
 * 2^u times an odd part, and uses powers of both to build a root.
 */
using System;
using System.Numerics;

#pragma warning disable 1591    // do not require documentation for private/internal member

namespace Security.Foundation
{
    public class PrimeField
    {
        private BigInteger _p;
        private FieldElement _p_1div2;

        public BigInteger P => _p;
        public int Bits { get; private set; }
        public int Bytes { get; private set; }

        public PrimeField(BigInteger p)
        {
            _p = p;
            _p_1div2 = new FieldElement(this, (_p - 1) / 2);
            // Bits is floor(log2 P), one less than the bit length unless P is a power of two: P =
            // 11 gives Bits 3 and Bytes 1.
            Bits = (int)Math.Floor(BigInteger.Log(P, 2));
            Bytes = (Bits + 7) / 8;
        }

        public FieldElement Zero => new FieldElement(this, 0);
        public FieldElement One => new FieldElement(this, 1);

        public FieldElement GetRandom(int margin)
        {
            // The result lies in [margin, P - margin] because GetRandomInRange excludes its upper
            // bound.
            if (P <= 2 * margin) throw new ArgumentException();
            var i = RandomSource.GetRandomInRange(margin, P - margin + 1);
            return new FieldElement(this, i);
        }
        private FieldElement normalize(BigInteger v) => new FieldElement(this, v);
        public int legendre(FieldElement e)
        {
            var l = e.power(_p_1div2);
            // By Euler's criterion e^((P-1)/2) is 1 for a nonzero square, P - 1 for a non-square
            // and 0 for zero.
            if (l == (P - 1)) return -1;
            return (int)l.Value;
        }
        public FieldElement[] SquareRoot(FieldElement e)
        {
            // Non-squares and zero both return an empty array.
            if (legendre(e) != 1) return new FieldElement[0];
            var m = new FieldElement(this, 2);
            while (legendre(m) > -1) m += 1;
            var p_1 = new FieldElement(this, P - 1);
            var u = 0;
            while (p_1.Value.IsEven)
            {
                // This is field division by 2, but because the value is even it equals plain
                // halving.
                p_1 /= 2;
                u++;
            }
            var v = e.power(p_1);
            var n = m.power(p_1);
            var w = 0;
            for (var i = 0; i < u; i++)
            {
                var r = v * n.power(w);
                var x = BigInteger.Pow(2, u - 1 - i);
                var y = BigInteger.ModPow(r, x, P);
                if (y == (P - 1)) w += (1 << i);
            }
            // For P ≡ 3 mod 4, as with both presets in ECDomainParameters, u = 1, w stays 0 for a
            // square, and the root is e^((P+1)/4).
            var q = e.power((p_1 + 1) / 2);
            var t = n.power(w / 2);
            var s = new FieldElement(this, q * t);
            // Returns s together with its negation P - s.
            return new FieldElement[] { s, Zero - s };
        }
        private struct FP2Element
        {
            public FieldElement _x, _y;
            private FieldElement _w2;
            private PrimeField _f;
            public FP2Element(PrimeField f, FieldElement x, FieldElement y, FieldElement w2)
            {
                _f = f;
                _x = x;
                _y = y;
                _w2 = w2;
            }
            public FP2Element power(BigInteger n)
            {
                var x = _x;
                var y = _y;
                for (var i = BigInteger.One; i < n; i++)
                {
                    var nx = (x * _x) + _w2 * y * _y;
                    var ny = (x * _y) + y * _x;
                    x = nx;
                    y = ny;
                }
                return new FP2Element(_f, x, y, _w2);
            }
        }
    }
}
