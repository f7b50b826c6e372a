/*
 * Represents points on the curve y² = x³ + A·x + B over the curve's field, with the affine group
 * law and byte encodings. Points are built from coordinates or decoded by Uncompress from one of
 * three byte layouts. They are combined by add, using a chord for distinct x and a tangent for
 * doubling, and scaled by multiply through repeated add. The point at infinity is a flag set only
 * by the one-argument constructor. add and multiply treat it as the identity and return
 * Curve.Infinity for it.
 */
using System;
using System.Numerics;
using Common;

namespace Security.Foundation
{
    public class ECPoint
    {
        public ECCurve Curve { get; private set; }
        public FieldElement X { get; private set; }
        public FieldElement Y { get; private set; }
        /// <summary>
        /// True only for points made by the single-argument constructor; the coordinate constructor
        /// leaves it at its default of false.
        /// </summary>
        public bool Infinity { get; private set; }

        public ECPoint(ECCurve curve)
        {
            this.Curve = curve;
            this.Infinity = true;
            // The point at infinity still gets zero coordinates, so X and Y are never left unset.
            X = Y = Curve.Field.Zero;
        }

        public ECPoint(ECCurve curve, BigInteger x, BigInteger y)
        {
            this.Curve = curve;
            X = new FieldElement(this.Curve.Field, x);
            Y = new FieldElement(this.Curve.Field, y);
        }

        public override string ToString()
        {
            if (Infinity) return "(inf)";
            else return string.Format("({0},{1})",
                X.ToBigInteger().ToString("X"),
                Y.ToBigInteger().ToString("X"));
        }
        public byte[] Compress(bool compress = true)
        {
            if (compress)
            {
                // The prefix records the parity of Y, 0x02 for even and 0x03 for odd, because X
                // alone leaves two candidate Y values.
                var ybit = (byte)(Y.Value.IsEven ? 0x02 : 0x03);
                var rxa = BigIntegerEncoding.EncodeOctetString(X);
                var result = new byte[1 + rxa.Length];
                result[0] = ybit;
                for (var i = 0; i < rxa.Length; i++)
                    result[i + 1] = rxa[i];
                return result;
            }
            else
            {
                var cb1 = BigIntegerEncoding.EncodeOctetString(X);
                var cb2 = BigIntegerEncoding.EncodeOctetString(Y);
                // The uncompressed form is the byte 0x04 followed by the X octets, then the Y
                // octets.
                return new byte[] { 0x04 }.Concat(new[] { cb1, cb2 });
            }
        }
        public static ECPoint Uncompress(ECDomainParameters domain, byte[] data)
        {
            // l is the byte length of one coordinate, and the input length selects the format: 2l
            // is raw X then Y, l+1 is prefix plus X, and 1+2l is prefix plus X and Y.
            var l = domain.LBytes;
            if (data.Length == l * 2)
            {
                var px = BigIntegerEncoding.DecodeOctetString(data, 0, l);
                var py = BigIntegerEncoding.DecodeOctetString(data, l, l);
                var point = new ECPoint(domain.Curve, px, py);
                // The raw form carries no prefix, so it is checked directly against the curve
                // equation.
                if (!point.Validate())
                {
                    throw new Exception("bad curve point.");
                }
                return point;
            }
            else if (data.Length == l + 1)
            {
                bool ybit;
                switch (data[0] & 0xFF)
                {
                    case 0x02:
                        ybit = false;
                        break;
                    case 0x03:
                        ybit = true;
                        break;
                    default:
                        throw new ArgumentException();
                }
                var x = BigIntegerEncoding.DecodeOctetString(data, 1, l);
                // CalculateY yields the square roots of x³ + A·x + B; an empty result means no
                // point on the curve has this x.
                var y = domain.Curve.CalculateY(x);
                if (y.Length == 0)
                {
                    throw new Exception("invalid curve point in compressed format.");
                }
                // Picks the root whose parity matches the prefix. With 0x03 (ybit true) and an
                // even y[0], true XOR true is false, so y[1] is taken.
                var py = (BigInteger)(y[0].Value.IsEven ^ ybit ? y[0] : y[1]);
                return new ECPoint(domain.Curve, x, py);
            }
            else if (data.Length == (1 + (l * 2)))
            {
                var px = BigIntegerEncoding.DecodeOctetString(data, 1, l);
                var py = BigIntegerEncoding.DecodeOctetString(data, 1 + l, l);
                var y = domain.Curve.CalculateY(px);
                // The prefixed uncompressed form is accepted only when its y equals one of the two
                // roots computed for x.
                if (py != (BigInteger)y[0] && py != (BigInteger)y[1])
                {
                    throw new Exception("bad curve point.");
                }
                return new ECPoint(domain.Curve, px, py);

            }
            else
            {
                throw new Exception("invalid curve point format.");
            }
        }
        public override bool Equals(object obj)
        {
            if (obj is ECPoint)
            {
                return IsEqualPoint((ECPoint)obj);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Hashes X alone, which stays consistent with equality since equal points share X.
        /// </summary>
        public override int GetHashCode()
        {
            return X.GetHashCode();
        }
        public bool IsEqualPoint(ECPoint other)
        {
            return X == other.X && Y == other.Y;
        }
        public static bool operator ==(ECPoint a, ECPoint b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(ECPoint a, ECPoint b)
        {
            return !a.Equals(b);
        }
        public static ECPoint operator +(ECPoint a, ECPoint b)
        {
            return add(a, (ECPoint)b);
        }

        public static ECPoint operator *(BigInteger a, ECPoint b)
        {
            return b.multiply(a);
        }

        public bool Validate()
        {
            return Y * Y == X.power(3) + Curve.A * X + Curve.B;
        }

        public static ECPoint add(ECPoint a, ECPoint b)
        {
            if (!a.Curve.Equals(b.Curve))
                throw new Exception("incompatible curve points");
            ECCurve curve = a.Curve;
            if (a.Infinity && b.Infinity) return curve.Infinity;
            if (a.Infinity) return b;
            if (b.Infinity) return a;
            // Equal x with different y means b is the negation of a, and doubling a point whose y
            // is zero meets a vertical tangent; both sums are infinity.
            if (a.X == b.X && (a.Y == 0 || a.Y != b.Y))
                return curve.Infinity;
            if (a.X != b.X)
            {
                // Slope of the line through the two distinct points, giving x3 = s² − x1 − x2 and
                // y3 = s(x1 − x3) − y1.
                FieldElement tangent = (b.Y - a.Y) / (b.X - a.X);
                FieldElement new_x = tangent.power(2) - a.X - b.X;
                FieldElement new_y = tangent * (a.X - new_x) - a.Y;
                return new ECPoint(curve, (BigInteger)new_x, (BigInteger)new_y);
            }
            else
            {
                // The doubling slope (3x² + A)/(2y) comes from differentiating the curve equation;
                // 2y is nonzero here because the y == 0 case already returned.
                FieldElement tangent = (3 * a.X.power(2) + curve.A) / (2 * a.Y);
                FieldElement new_x = tangent.power(2) - 2 * a.X;
                FieldElement new_y = tangent * (a.X - new_x) - a.Y;
                return new ECPoint(curve, (BigInteger)new_x, (BigInteger)new_y);
            }
        }
        public ECPoint multiply(BigInteger b)
        {
            if (Infinity || b == 0)
            {
                return Curve.Infinity;
            }

            ECPoint tmp = this;
            ECPoint sum = Curve.Infinity;

            // Double-and-add from the lowest bit. For b = 5 (binary 101), bit 0 adds P while tmp
            // becomes 2P and then 4P, and bit 2 adds 4P, giving 5P. A negative b never enters the
            // loop and returns infinity.
            while (b > 0)
            {
                if (0 != (b & 0x1))
                {
                    sum = add(sum, tmp);
                }
                b >>= 1;
                tmp = add(tmp, tmp);
            }
            return sum;
        }
    }
}
