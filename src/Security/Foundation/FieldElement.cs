/*
 * Represents a residue modulo a PrimeField's prime, stored normalized to 0..P-1. Arithmetic
 * methods and operators return new elements, and Value is only assigned during construction.
 * Division multiplies by an inverse found with the extended Euclidean algorithm. Equality against
 * another element or a BigInteger compares normalized values.
 */
using System;
using System.Linq;
using System.Numerics;

#pragma warning disable 1591    // do not require documentation for private/internal member

namespace Security.Foundation
{
    public class FieldElement
    {
        private readonly PrimeField _field;
        public PrimeField Field => _field;
        public BigInteger Value { get; private set; }
        /// <summary>
        /// This constructor leaves Value at zero.
        /// </summary>
        public FieldElement(PrimeField f) => _field = f;
        public FieldElement(PrimeField f, BigInteger v) : this(f) => Value = Normalize(v);
        public override string ToString() => string.Format("0x{0:X}", Value, Field.P);
        /// <summary>
        /// The C# % operator keeps the dividend's sign, so a negative remainder is shifted up: with
        /// P = 7, -3 % 7 = -3 becomes 4.
        /// </summary>
        public BigInteger Normalize(BigInteger v)
        {
            var toMod = v % Field.P;
            if (toMod < 0) toMod += Field.P;
            return toMod;
        }
        /// <summary>
        /// Throws through First on an empty list, and throws when any element's prime differs from
        /// the first one's.
        /// </summary>
        internal static void ValidateParameterFields(params FieldElement[] es)
        {
            var e0 = es.First();
            if (es.Skip(1).Any(e => !e.Field.P.Equals(e0.Field.P))) throw new Exception($"prime field parameters must have same field.");
        }
        /// <summary>
        /// Only the element-to-element add and substract, operator * and static Equals check
        /// fields; the BigInteger overloads, multiply and / use a's field as given.
        /// </summary>
        public static FieldElement add(FieldElement a, FieldElement b)
        {
            ValidateParameterFields(a, b);
            return new FieldElement(a.Field, a.Value + b.Value);
        }
        public static FieldElement add(FieldElement a, BigInteger b) => new FieldElement(a.Field, a.Value + b);
        public static FieldElement substract(FieldElement a, FieldElement b)
        {
            ValidateParameterFields(a, b);
            return new FieldElement(a.Field, a.Value - b.Value);
        }
        public static FieldElement substract(FieldElement a, BigInteger b)
        {
            ValidateParameterFields(a);
            return new FieldElement(a.Field, a.Value - b);
        }
        public FieldElement multiply(BigInteger b) => new FieldElement(Field, Value * b);
        public FieldElement multiply(FieldElement b) => new FieldElement(Field, Value * b.Value);
        /// <summary>
        /// Extended Euclid that tracks only the coefficient of Value: with P = 7 and Value = 3 the
        /// quotients are 2 and 3, topOld ends at -2 with dBase = 1, and normalizing -2 gives 5,
        /// since 3*5 = 15 ≡ 1.
        /// </summary>
        public FieldElement modularInverse()
        {
            var aOld = Value;
            var topOld = BigInteger.Zero;
            var dBase = Field.P;
            var tNew = BigInteger.One;
            while (aOld > 0)
            {
                var divResult = BigInteger.DivRem(dBase, aOld, out var remainder);
                var topNew = tNew;
                tNew = topOld - (divResult * tNew);
                topOld = topNew;
                dBase = aOld;
                aOld = remainder;
            }
            // dBase ends as gcd(Value, P); Value 0 skips the loop and leaves dBase = P, so zero
            // throws.
            if (dBase == 1) return new FieldElement(Field, topOld);
            throw new Exception("must be comprime.");
        }
        public FieldElement power(int k) => new FieldElement(Field, BigInteger.ModPow(Value, k, Field.P));
        public FieldElement power(BigInteger k) => new FieldElement(Field, BigInteger.ModPow(Value, k, Field.P));
        public bool IsEqual(FieldElement b) => Value == b.Value;
        /// <summary>
        /// Equals(object) compares values only and ignores the field, which matches GetHashCode on
        /// Value.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();
        public override bool Equals(object obj)
        {
            if (obj is FieldElement) return IsEqual(obj as FieldElement);
            // A BigInteger is normalized first, so e.Equals(-1) holds when e is P - 1.
            if (obj is BigInteger) return IsEqual(new FieldElement(Field, (BigInteger)obj));
            return false;
        }
        /// <summary>
        /// This conversion lets elements be passed straight to BigInteger methods such as ModPow.
        /// </summary>
        public static implicit operator BigInteger(FieldElement a) => a.Value;
        public BigInteger ToBigInteger() => this;
        public static FieldElement operator +(FieldElement a, FieldElement b) => add(a, b);
        public static FieldElement operator +(FieldElement a, BigInteger b) => add(a, b);
        public static FieldElement operator -(FieldElement a, FieldElement b) => substract(a, b);
        public static FieldElement operator -(FieldElement a, BigInteger b) => substract(a, b);
        /// <summary>
        /// The int is widened to BigInteger and reaches substract(FieldElement, BigInteger).
        /// </summary>
        public static FieldElement operator -(FieldElement a, int b) => substract(a, b);
        public static FieldElement operator *(FieldElement a, FieldElement b)
        {
            ValidateParameterFields(a, b);
            return a.multiply(b.Value);
        }
        public static FieldElement operator *(FieldElement a, BigInteger b) => a.multiply(b);
        public static FieldElement operator *(BigInteger a, FieldElement b) => b.multiply(a);
        /// <summary>
        /// Division multiplies by the divisor's inverse, so dividing by zero throws from
        /// modularInverse.
        /// </summary>
        public static FieldElement operator /(FieldElement a, FieldElement b) => a.multiply(b.modularInverse());
        public static FieldElement operator /(FieldElement a, BigInteger b) => a.multiply(new FieldElement(a.Field, b).modularInverse());
        public static FieldElement operator /(FieldElement a, int b) => a.multiply(new FieldElement(a.Field, b).modularInverse());

        #region equality
        public static bool Equals(FieldElement a, FieldElement b)
        {
            // Two nulls are equal and one null is not; mismatched fields throw instead of
            // returning false.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
            ValidateParameterFields(a, b);
            return a.IsEqual(b);
        }
        public static bool Equals(FieldElement a, BigInteger bi)
        {
            if (ReferenceEquals(a, null)) return false;
            // Normalizing bi means e == P - 1 and e == -1 give the same answer.
            var b = new FieldElement(a.Field, bi);
            return a.IsEqual(b);
        }
        public static bool operator ==(FieldElement a, FieldElement b) => Equals(a, b);
        public static bool operator !=(FieldElement a, FieldElement b) => !Equals(a, b);
        public static bool operator ==(FieldElement a, BigInteger b) => Equals(a, b);
        public static bool operator !=(FieldElement a, BigInteger b) => !Equals(a, b);
        #endregion
    }
}
