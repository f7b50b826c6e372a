/*
 * Creates and checks DSA-style elliptic curve signatures over a domain's base point G, with
 * modulus n taken from domain.Group.P. Sign draws a random k until r = x(kG) mod n and s = k⁻¹(e +
 * r·key) are both nonzero, then encodes the two as octet strings. Verify decodes r and s, checks
 * their range and recomputes a point whose x coordinate must match r.
 */
using Security.Exceptions;
using Security.Foundation;
using System.Numerics;

namespace Security.Methods.Asymmetric
{
    internal static class DSASignCore
    {
        public static void Sign(byte[] m, ECDomainParameters domain, BigInteger key, out byte[] rout, out byte[] sout)
        {
            ECPoint g = domain.G;
            ECPoint kg;
            FieldElement k, s;
            BigInteger n = domain.Group.P;
            BigInteger r;
            // e is the message converted to a number by the domain's own H2E.
            BigInteger e = domain.H2E(m);
            do
            {
                do
                {
                    k = domain.Group.GetRandom(1);
                    kg = (BigInteger)k * g;
                    r = (BigInteger)kg.X % n;
                } while (r == 0);
                // k is a field element, so the inverse and the product are computed in the group;
                // a zero s restarts with a new k.
                s = k.modularInverse() * (e + r * key);
            } while (s == BigInteger.Zero);
            rout = BigIntegerEncoding.EncodeOctetString(r, domain.Group);
            sout = BigIntegerEncoding.EncodeOctetString(s);
        }
        public static bool Verify(byte[] m, ECPoint key, byte[] rin, byte[] sin)
        {
            ECPoint g, p;
            BigInteger n, r, s, e;
            FieldElement w;
            ECDomainParameters domain = key.Curve.Domain;
            g = domain.G;
            n = domain.Group.P;
            r = BigIntegerEncoding.DecodeOctetString(rin);
            s = BigIntegerEncoding.DecodeOctetString(sin);
            // Values outside 1..n-1 are rejected before any point arithmetic.
            if (r <= 0 || r >= n || s <= 0 || s >= n)
            {
                throw new SecuritySignatureException("DSA signature parameters are invalid.");
            }
            e = domain.H2E(m);
            w = new FieldElement(domain.Group, s).modularInverse();
            // With w = s⁻¹, P = (w·e)G + (w·r)Q; the signature holds when x(P) mod n equals r.
            p = (BigInteger)(w * e) * g + (BigInteger)(w * r) * key;
            return r == (BigInteger)p.X % n;
        }
    }
}
