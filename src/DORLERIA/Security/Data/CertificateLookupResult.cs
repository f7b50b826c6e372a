using System;

using DORLERIA.Manifest;

using Security.Context;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// What a certificate lookup found: the user's security context and the manifest that published it, or the error.
    /// </summary>
    public class CertificateLookupResult
    {
        public ISecurityContext Security { get; set; }

        public IManifestEntry ManifestEntry { get; set; }

        /// <summary>
        /// The path of <see cref="ManifestEntry"/>; null when no manifest was found.
        /// </summary>
        public string[] ManifestPath => ManifestEntry?.Path;

        public Exception Error { get; set; }
    }
}
