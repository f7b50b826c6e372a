using System;
using System.Threading.Tasks;

using DORLERIA.Security.Data;
using DORLERIA.Security.Resolver;

namespace DORLERIA.Security
{
    /// <summary>
    /// Resolves a user name to its certificate and user manifest: in the inventory's contacts, the workspace's
    /// certificates, the contact manager, then the user manifests published in the repositories searched
    /// (see <see cref="LookupContext"/>).
    /// </summary>
    public class DORLERIACertificateResolver : ICertificateResolver
    {
        public ICollectionManager Collections { get; }

        public DORLERIACertificateResolver(ICollectionManager collections)
        {
            Collections = collections ?? throw new ArgumentNullException(nameof(collections));
        }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Never throws for a user that is not found: the result's <see cref="CertificateLookupResult.Error"/> says why.
        /// </summary>
        public Task<CertificateLookupResult> Lookup(string username, CertificateLookupParameters parameters = null)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("E4510-25: user name required.");
            }

            return new LookupContext(Collections, username, parameters).Search();
        }
    }
}
