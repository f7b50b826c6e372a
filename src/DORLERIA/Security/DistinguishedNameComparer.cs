using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Common;


namespace DORLERIA.Security
{
    /// <summary>
    /// This is a quick and dirty implementation of the IEquality comparer interface for comparing X500DistinguishedNames
    /// </summary>
    internal class DistinguishedNameComparer : IEqualityComparer<X500DistinguishedName>
    {
        /// <summary>
        /// Compares the encoded bytes, so names that differ only in encoding are not equal.
        /// </summary>
        public static bool AreEqual(X500DistinguishedName x, X500DistinguishedName y)
        {
            return x.RawData.SequenceEqual(y.RawData);
        }


        public bool Equals(X500DistinguishedName x, X500DistinguishedName y)
        {
            return x.RawData.SequenceEqual(y.RawData);
        }

        /// <summary>
        /// Hashing the same raw bytes keeps the hash consistent with Equals.
        /// </summary>
        public int GetHashCode(X500DistinguishedName obj)
        {
            return ByteArrayComparer.GetHashCodeStatic(obj.RawData);
        }

    }
}
