/*
 * Converts BigInteger values to and from fixed-width big-endian octet strings for field elements
 * and hashes.
 */
using System.Linq;
using System.Numerics;

#pragma warning disable 1591    // do not require documentation for private/internal member

namespace Security.Foundation
{
    internal static class BigIntegerEncoding
    {
        public static byte[] EncodeOctetString(this BigInteger b, PrimeField f) => EncodeOctetString(b, f.Bytes);
        public static byte[] EncodeOctetString(this BigInteger b, int n)
        {
            var r = new byte[n];
            var o = b.ToByteArray();
            // ToByteArray is little-endian, so byte i lands at n-i-1; only the lowest n bytes fit,
            // and shorter values stay left-padded with zeros.
            for (var i = 0; i < n && i < o.Length; i++) r[n - i - 1] = o[i];
            return r.ToArray();
        }
        public static byte[] EncodeOctetString(this FieldElement e) => EncodeOctetString(e.Value, e.Field);
        public static BigInteger DecodeOctetString(this byte[] data, int offset, int length)
        {
            var r = new byte[1 + length]; 
            for (var i = 0; i < length; i++) r[length - i - 1] = data[offset + i];
            // The zero top byte keeps BigInteger from reading a leading byte of 0x80 or higher as
            // a negative sign.
            r[length] = 0; 
            return new BigInteger(r);
        }
        public static BigInteger DecodeOctetString(this byte[] data) => DecodeOctetString(data, 0, data.Length);
    }
}
