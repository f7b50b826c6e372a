/*
 * Models the curve y^2 = x^3 + ax + b over a PrimeField, keeping its coefficients as
 * FieldElements. Equality and hashing go through Key, built from the prime and both coefficients.
 * CalculateY solves for y at a given x.
 */
using System;
using System.Numerics;

#pragma warning disable 1591    // do not require documentation for private/internal member

namespace Security.Foundation
{
    public class ECCurve
    {
        private readonly ECPoint _infinity;
        private readonly PrimeField _field;
        private readonly ECDomainParameters _domain;
        private readonly FieldElement _a, _b;

        public ECDomainParameters Domain => _domain;
        public PrimeField Field => _field;
        public FieldElement A => _a;
        public FieldElement B => _b;
        public ECPoint Infinity => _infinity;
        public string Key => $"{Field.P}, {A}, {B}";

        public ECCurve(ECDomainParameters domain, BigInteger a, BigInteger b) : this(domain.Field, a, b) => _domain = domain;
        public ECCurve(PrimeField f, BigInteger a, BigInteger b)
        {
            _field = f;
            _a = new FieldElement(f, a);
            _b = new FieldElement(f, b);
            _infinity = new ECPoint(this);
            // Rejects a zero discriminant 4a^3 + 27b^2 mod p, with the FieldElement comparison
            // normalizing 0 before the check.
            if (A.power(3) * 4 + B.power(2) * 27 == 0) throw new Exception("bad curve");
        }
        public override int GetHashCode() => Key.GetHashCode();
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is ECCurve) return Key == (obj as ECCurve).Key;
            return false;
        }
        public FieldElement[] CalculateY(BigInteger xarg)
        {
            // Only the upper bound is checked here; a negative x is reduced mod p by the
            // FieldElement constructor.
            if (xarg >= Field.P) throw new Exception("invalid point coordinate.");
            var x = new FieldElement(Field, xarg);
            // Computes x^3 + ax + b as (a + x*x)*x + b; SquareRoot returns both roots, or an empty
            // array when the value is not a square.
            var rhs = ((A + (x * x)) * x) + B;
            return Field.SquareRoot(rhs);
        }
    }
}
