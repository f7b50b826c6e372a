/*
 * Supplies a client's user name, key identifier and X.509 certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client
{
    public interface IClientSecurityContext {
        string UserName { get; }
        string KeyIdentifier { get; }

        X509Certificate2 GetCertificate();
    }
}
