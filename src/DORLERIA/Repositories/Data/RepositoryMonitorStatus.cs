using System;
using System.Collections.Generic;
using DORLERIA.Publications;

namespace DORLERIA.Repositories.Data {

    /// <summary>Contains observable state for a repository and to the status of its manifest and most recent connection status.</summary>
    public class RepositoryMonitorStatus {

        /// <summary>The display name of the manifest.</summary>
        public string DisplayName;

        /// <summary>The hostname of the connection (in uppercase).</summary>
        /// <remarks>In the event of a temporary connection, the host name part of the location is always set - even when a connect error occurs.</remarks>
        public string HostName;

        /// <summary>The location of the repository.</summary>
        public string Location;

        /// <summary>Session status of the repository.</summary>
        /// <remarks>Examine IsConnected and Error to determine availability of this object.</remarks>
        public RepositorySessionStatus Session;

        /// <summary>
        /// ManifestError records a failed manifest fetch, and ConnectError a failed connection.
        /// Both can be set independently of Session.Error.
        /// </summary>
        public IPublicationManifest Manifest;

        /// <summary>
        /// Typed manifest state, kept separate from the string ManifestStatus carried in Session.
        /// </summary>
        public RepositoryManifestStatus ManifestStatus;

        /// <summary>Gets the last error thrown when the manifest was retrieved.</summary>
        public Exception ManifestError;

        /// <summary>Gets or sets the last error encountered when querying this repository.</summary>
        public Exception ConnectError;

        /// <summary>
        /// The repository settings.
        /// </summary>
        public RepositorySettings Settings;

        /// <summary>
        /// All services the repository offers, as its session reports them; the name filters use.
        /// </summary>
        public List<string> ServicesAll => Session?.RepositoryServices;
    }
}
