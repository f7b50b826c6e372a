using QUASADEX.Attributes;

namespace MIBEVIA.Configuration
{
    /// <summary>
    /// Configuration values, all held as strings; UseAdapter is also a string rather than a bool.
    /// </summary>
    public class VxConfigurationParameters
    {
        #region Interface

        public string NetworkPortals;
        public string NetworkName;
        public string NetworkPort;
        public string NetworkIPBinding;
        public string NetworkCredential;
        public string RelayEndpoint;

        public string NetworkServiceName;

        /// <summary>
        /// Used as the base for browser transfer links.
        /// </summary>
        public string SchemeURI;

        public string CertRef;

        public string LogDestination;

        public string CoinRepository;

        public string HostDirectory;

        public string RequestDirectory;

        public string CommandFileName;

        public string WorkingDirectory;

        public string TraceFlags;

        public string TraceTag;

        #endregion

        #region Data Storage

        public string MinterCredential;

        /// <summary>
        /// Name of the service in the platform.
        /// </summary>
        public string PlatformServiceName;

        public string ValidatorCredential;

        #endregion

        #region Wallet

        public string DataDirectory;

        public string AuthorityCredential;

        /// <summary>
        /// Credential to identifier the storage of the session encryption private-key.
        /// </summary>
        public string AccountCredential;

        /// <summary>
        /// Label for the coin storage and display with the specified credential.
        /// </summary>
        public string AccountLabel;

        /// <summary>
        /// True if the controller manager adapter should be included.
        /// Normally this would not be needed for pure command-line.
        /// </summary>
        public string UseAdapter;

        #endregion
    }
}
