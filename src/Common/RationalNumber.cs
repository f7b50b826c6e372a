using System;
using System.Numerics;

namespace Common {
    /// <summary>
    /// An exact fraction, always reduced, with a positive denominator; so equal values have equal
    /// numerators and denominators. Immutable.
    /// </summary>
    public sealed class RationalNumber : IComparable<RationalNumber>, IEquatable<RationalNumber> {
        public static readonly RationalNumber Zero = new RationalNumber(0);

        public BigInteger Numerator { get; }
        public BigInteger Denominator { get; }

        public RationalNumber(BigInteger value) : this(value, BigInteger.One) {
        }

        public RationalNumber(BigInteger numerator, BigInteger denominator) {
            if (denominator.IsZero) {
                throw new DivideByZeroException("E2141-21: rational number with denominator 0.");
            }
            if (denominator.Sign < 0) {
                numerator = -numerator;
                denominator = -denominator;
            }
            var gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
            if (!gcd.IsOne && !gcd.IsZero) {
                numerator /= gcd;
                denominator /= gcd;
            }
            Numerator = numerator;
            Denominator = denominator;
        }

        public RationalNumber Add(RationalNumber other) {
            return new RationalNumber(Numerator * other.Denominator + other.Numerator * Denominator, Denominator * other.Denominator);
        }

        public RationalNumber Multiply(RationalNumber other) {
            return new RationalNumber(Numerator * other.Numerator, Denominator * other.Denominator);
        }

        public int CompareTo(RationalNumber other) {
            return null == other ? 1 : (Numerator * other.Denominator).CompareTo(other.Numerator * Denominator);
        }

        public bool Equals(RationalNumber other) => null != other && Numerator == other.Numerator && Denominator == other.Denominator;

        public override bool Equals(object obj) => Equals(obj as RationalNumber);

        public override int GetHashCode() => Numerator.GetHashCode() ^ (31 * Denominator.GetHashCode());

        /// <summary>"n" for whole numbers, "n/d" otherwise.</summary>
        public override string ToString() => Denominator.IsOne ? Numerator.ToString() : Numerator + "/" + Denominator;

        public static implicit operator RationalNumber(long value) => new RationalNumber(value);

        public static bool operator <(RationalNumber a, RationalNumber b) => Compare(a, b) < 0;
        public static bool operator >(RationalNumber a, RationalNumber b) => Compare(a, b) > 0;
        public static bool operator <=(RationalNumber a, RationalNumber b) => Compare(a, b) <= 0;
        public static bool operator >=(RationalNumber a, RationalNumber b) => Compare(a, b) >= 0;

        private static int Compare(RationalNumber a, RationalNumber b) {
            return null == a ? (null == b ? 0 : -1) : a.CompareTo(b);
        }
    }
}
