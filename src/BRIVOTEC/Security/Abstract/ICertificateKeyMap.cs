/*
 * Maps key identifiers to X.509 certificates, and Insert reports its outcome as a bool.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Abstract {
    public interface ICertificateKeyMap {
        X509Certificate2 Lookup(string keyid);
        bool Insert(X509Certificate2 cert);
    }
}
