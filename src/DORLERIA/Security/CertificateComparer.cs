using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common;


namespace DORLERIA.Security
{
    // DevNote: we use ByteArrayComparer.CompareS because it's small and already implemented.
    /// <summary>
    /// This is a quick and dirty implementation of the IEquality comparer interface for comparing X509Certificates
    /// </summary>
    public class CertificateComparer : IEqualityComparer<X509Certificate2>
    {
        /// <summary>
        /// Equality is by certificate hash, so two instances of the same certificate compare equal;
        /// null arguments are not handled.
        /// </summary>
        public bool Equals(X509Certificate2 x, X509Certificate2 y)
        {
            return (ByteArrayComparer.CompareS(x.GetCertHash(), y.GetCertHash()) == 0);
        }

        public int GetHashCode(X509Certificate2 obj)
        {
            return ByteArrayComparer.GetHashCodeStatic(obj.GetCertHash());
        }

    }
}
