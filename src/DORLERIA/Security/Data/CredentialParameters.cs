using Security.Interfaces.Passwords;
using Security.P4363;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Where a credential comes from or goes to (a PFX file, PKCS#12 content or a platform certificate store),
    /// its password, and, when one is created, its key and certificate settings.
    /// </summary>
    public class CredentialParameters
        : ICredentialParameters
    {
        /// <summary>
        /// The common name of the certificate; also the file name when <see cref="FileName"/> is not given.
        /// </summary>
        public string Name { get; set; }

        public IPasswordHandle Password { get; set; }

        public string FileName { get; set; }

        public string SecurityDirectory { get; set; }

        public byte[] Pkcs12Content { get; set; }

        public bool UseStore { get; set; }

        public bool UseMachineStore { get; set; }

        /// <summary>
        /// The platform store name; "MY" when null.
        /// </summary>
        public string StoreName { get; set; }

        /// <summary>
        /// A thumbprint, or the start of one, that selects the certificate in a store.
        /// </summary>
        public string CertHash { get; set; }

        public bool OverwriteExisting { get; set; }

        public string Algorithm { get; set; }

        public int NumberOfBits { get; set; }

        public string RepositoryURI { get; set; }

        public string[] ExtendedKeyUsage { get; set; }
    }
}
