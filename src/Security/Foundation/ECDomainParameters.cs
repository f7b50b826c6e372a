/*
 * Bundles an elliptic-curve domain: the prime field, curve, base point G and the field of integers
 * mod the order n, used for scalars. The constructor builds these in a fixed order because ECCurve
 * reads the domain's Field. Hash helpers turn SHA-256 digests into integers or elements mod n, and
 * E2H turns an integer back into a fixed LBytes-wide big-endian array. Create returns preset
 * parameters for the curve names it knows.
 */
using Common;
using Serialization.BER;
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

#pragma warning disable 1591    // do not require documentation for private/internal member
namespace Security.Foundation
{
    public class ECDomainParameters
    {
        public PrimeField Field { get; private set; }
        public ECCurve Curve { get; private set; }
        public ECPoint G { get; private set; }
        public PrimeField Group { get; private set; }
        public string Name { get; internal set; }
        public ObjectIdentifier OID { get; set; }
        public int LBits => Group.Bits;
        public int LBytes => Group.Bytes;

        public ECDomainParameters(BigInteger p, BigInteger a, BigInteger b, BigInteger gx, BigInteger gy, BigInteger n)
        {
            // Field must be set before the ECCurve is built, because the curve's domain
            // constructor reads domain.Field.
            Field = new PrimeField(p);
            Curve = new ECCurve(this, a, b);
            G = new ECPoint(Curve, gx, gy);
            Group = new PrimeField(n);
        }

        public string ToDebugString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("p = 0x{0:X}\n", Field.P);
            sb.AppendFormat("a = 0x{0:X}\n", Curve.A);
            sb.AppendFormat("b = 0x{0:X}\n", Curve.B);
            sb.AppendFormat("G = {0}\n", G);
            sb.AppendFormat("q = {0:X}\n", Group.P);
            return sb.ToString();
        }
        /// <summary>
        /// Both H2GE overloads hash, convert the digest with HashToInteger, and let the
        /// FieldElement constructor reduce the result mod n.
        /// </summary>
        public FieldElement H2GE(byte[] data) => new FieldElement(Group, HashToInteger(H(data)));
        public FieldElement H2GE(string text) => new FieldElement(Group, HashToInteger(H(text)));
        /// <summary>
        /// Text is UTF-8 encoded before hashing; H2E returns the integer without reducing it mod n.
        /// </summary>
        public BigInteger H2E(string text) => H2E(Encoding.UTF8.GetBytes(text));
        public BigInteger H2E(byte[] data) => HashToInteger(H(data));
        /// <summary>
        /// For b = 0x0102 the result is an LBytes-long zero array ending in 01 02; b = 0 gives all
        /// zeros; a value longer than LBytes makes the offset negative and Array.Copy throws.
        /// </summary>
        public byte[] E2H(BigInteger b)
        {
            var source = b.ToByteArray().Reverse().ToArray();
            var i = 0;
            while (i < source.Length && source[i] == 0) i++;
            var r = new byte[LBytes];
            var offset = LBytes - (source.Length - i);
            Array.Copy(source, i, r, offset, source.Length - i);
            return r;
        }
        /// <summary>
        /// A new SHA256 instance is created on each call, and the result is a 32-byte digest.
        /// </summary>
        public byte[] H(byte[] data) => SHA256.Create().ComputeHash(data);
        public byte[] H(string text) => H(Encoding.UTF8.GetBytes(text));
        public BigInteger HashToInteger(byte[] hash)
        {
            var digest_bit_size = hash.Length;
            var curve_bit_size = Group.Bytes;
            // Clears bit i&7 of byte i>>3 for each index from Group.Bytes up to the digest length;
            // with a 32-byte digest and a 32-byte n the range is empty and nothing changes.
            for (var i = curve_bit_size; i < digest_bit_size; i++)
            {
                var j = i >> 3;
                var s = i & 7;
                hash[j] = (byte)(hash[j] & ~(1 << s));
            }
            // The digest is then read as an unsigned big-endian integer.
            return BigIntegerEncoding.DecodeOctetString(hash);
        }
        public static ECDomainParameters Create(string curvename)
        {
            // Names match case-insensitively, and secp256r1 and p256 select the same parameters.
            switch (curvename.ToLower())
            {
                case "secp256r1":
                case "p256":
                    var P256 = BigInteger.Parse("115792089210356248762697446949407573530086143415290314195533631308867097853951");
                    // The coefficient a is p - 3, which the field holds as -3 mod p.
                    var P256M3 = P256 - 3;
                    var P256B = BigInteger.Parse("41058363725152142129326129780047268409114441015993725554835256314039467401291");
                    var P256X = BigInteger.Parse("48439561293906451759052585252797914202762949526041747995844080717082404635286");
                    var P256Y = BigInteger.Parse("36134250956749795798585127919587881956611106672985015071877198253568414405109");
                    var P256N = BigInteger.Parse("115792089210356248762697446949407573529996955224135760342422259061068512044369");
                    return new ECDomainParameters(P256, P256M3, P256B, P256X, P256Y, P256N)
                    {
                        Name = "secp256r1",
                        OID = ObjectIdentifier.Parse("1.2.840.10045.3.1.7")
                    };
                case "secp256k1":
                    // Hex strings start with 0 because NumberStyles.HexNumber treats a leading
                    // digit of 8 or above as a negative two's-complement sign.
                    var P = BigInteger.Parse("0FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F", System.Globalization.NumberStyles.HexNumber);
                    var A = BigInteger.Zero;
                    var B = new BigInteger(7);
                    var Gx = BigInteger.Parse("79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798", System.Globalization.NumberStyles.HexNumber);
                    var Gy = BigInteger.Parse("483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8", System.Globalization.NumberStyles.HexNumber);
                    var N = BigInteger.Parse("0FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141", System.Globalization.NumberStyles.HexNumber);
                    // This preset sets no OID, so the property stays null.
                    return new ECDomainParameters(P, A, B, Gx, Gy, N) { Name = "secp256k1" };
                default:
                    throw new Exception($"curve '{curvename}' is unknown");
            }
        }
    }
}
