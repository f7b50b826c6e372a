using System.Threading.Tasks;

using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// Finds the certificate (security context) of a user: among the workspace's certificates, else in the user
    /// manifests published in the repositories searched.
    /// </summary>
    public interface ICertificateResolver
    {
        Task<CertificateLookupResult> Lookup(string username, CertificateLookupParameters parameters = null);
    }
}
