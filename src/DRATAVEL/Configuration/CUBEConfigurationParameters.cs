using System;

namespace DRATAVEL.Configuration
{
    /// <summary>
    /// CUBE5030: All known configuration parameters that must be manually configured for a CUBE portal to run.
    /// </summary>
    public class CUBEConfigurationParameters
    {
        #region Host Data Access Layer
        /// <summary>
        /// Name of the catalog within the database server to use.
        /// </summary>
        public String DatabaseCatalogName;
        /// <summary>
        /// CUBE5081: root DATA directory (used by VDB).
        /// </summary>
        public String DataDirectory;
        /// <summary>
        /// Identifies the database server to connect.
        /// </summary>
        public String DatabaseServer;
        /// <summary>
        /// Transit agent's database access provider.
        /// </summary>
        public string DatabaseProvider;
        /// <summary>
        /// CUBE5028: the file name of a database backup file.
        /// </summary>
        public string DatabaseBackupFileName;
        /// <summary>
        /// Password for database authentication.
        /// </summary>
        public String DatabasePassword;
        /// <summary>
        /// User name for database authentication.
        /// </summary>
        public String DatabaseUserName;
        /// <summary>
        /// Data source.
        /// </summary>
        public String DataSource;
        #endregion

        #region Server Credential
        /// <summary>
        /// The .PFX credential file for the CUBE server.
        /// </summary>
        public String PfxFileName;
        /// <summary>
        /// The password for the .PFX credential file.
        /// </summary>
        public String PfxPassword;
        /// <summary>
        /// DRATAVEL: repository web security certificate reference.
        /// </summary>
        public String ServerCertificate;
        /// <summary>
        /// DRATAVEL: repository web security certificate thumbprint.
        /// </summary>
        public String ServerCertificateHash;
        /// <summary>
        /// DRATAVEL: repository web security certificate password.
        /// </summary>
        public string ServerCertificatePassword;
        /// <summary>
        /// DRATAVEL: host name (may be IP address).
        /// </summary>
        public String HostName;
        /// <summary>
        /// CUBE5030: Local web application directory. Used for direct-access configuration monitoring.
        /// </summary>
        public String LocalWebApplicationDirectory;
        /// <summary>
        /// Local cache directory for infrequently-accessed data such as repository locators.
        /// </summary>
        public String LocalCacheDirectory;
        #endregion

        #region Repository
        /// <summary>
        /// The identifier of the repository's principal security context.
        /// </summary>
        public String RepositoryCertificate;
        /// <summary>
        /// The common name of the repository principal security context.
        /// </summary>
        public String RepositoryName;
        /// <summary>
        /// CUBE5082: local IP address.
        /// </summary>
        public string RepositoryLocalIPAddress;
        /// <summary>
        /// CUBE5082: local HTTP port.
        /// </summary>
        public string RepositoryLocalHttpPort;
        /// <summary>
        /// CUBE4709: location of services.
        /// </summary>
        public string RepositoryServices;
        /// <summary>
        /// CUBE5010: reserved for future use.
        /// </summary>
        public string RepositoryDisplayName;
        /// <summary>
        /// CUBE5010: reserved for future use.
        /// </summary>
        public string RepositoryDescription;
        /// <summary>
        /// Invitation policy.
        /// </summary>
        public string VoucherCodeDefault;
        /// <summary>
        /// PROTOTYPE: reserved for future use.
        /// </summary>
        public String QuotaDefault;
        /// <summary>
        /// CUBE5010: reserved for future use.
        /// </summary>
        public String CapacityDefault;
        /// <summary>
        /// CUBE5034, CUBE5145: Common name of ledger supervisor.
        /// </summary>
        public string Supervisor;
        /// <summary>
        /// CUBE5163: Public Access configuration flag.
        /// </summary>
        public string PublicAccess;
        #endregion

        #region Logging
        /// <summary>
        /// Defines the destination(s) for administrative logging.
        /// </summary>
        public String LogDestination;
        /// <summary>
        /// Defines the directory for administrative logging file output.
        /// </summary>
        public String LogDirectory;
        #endregion

        #region Diagnostics
        /// <summary>
        /// Defines the trace flags to enable diagnostic tracing.
        /// </summary>
        public String TraceFlags;
        /// <summary>
        /// Defines the diagnostics shell status.
        /// </summary>
        public string EnableDiagnosticShell;
        /// <summary>
        /// CUBE5068: working directory.
        /// </summary>
        public String WorkingDirectory;
        #endregion

        #region Service
        /// <summary>
        /// Defines the local service name.
        /// </summary>
        public string ServiceName;
        /// <summary>
        /// Protocols.
        /// </summary>
        public string Protocols;
        /// <summary>
        /// CUBE4271Q: Cube network local endpoint (IP address and port).
        /// </summary>
        public string CubeNetLocalEndpoint;
        /// <summary>
        /// CUBE4271Q: Cube network relay server endpoints.
        /// </summary>
        public string CubeNetRelayEndpoints;
        #endregion

        #region Constructors
        /// <summary>
        /// Every field starts out null; the extension methods treat null as "not configured".
        /// </summary>
        public CUBEConfigurationParameters()
        {
        }

        /// <summary>
        /// Shallow copy; since every field is a string, the clone can be changed without affecting
        /// the original.
        /// </summary>
        public CUBEConfigurationParameters Clone()
        {
            return (CUBEConfigurationParameters) MemberwiseClone();
        }
        #endregion
    }
}
