using Security.Context;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// How a user's certificate is looked up: the repository searched first, and the credential that searches.
    /// </summary>
    public class CertificateLookupParameters
    {
        /// <summary>
        /// The repository searched first; the default repository and those of the user are searched as well.
        /// </summary>
        public IRepositoryLocator Affected { get; set; }

        /// <summary>
        /// The credential the search runs as; null for the workspace's default credential.
        /// </summary>
        public ISecurityContext Security { get; set; }
    }
}
