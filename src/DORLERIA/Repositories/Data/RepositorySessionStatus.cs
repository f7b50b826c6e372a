using System;
using System.Collections.Generic;

namespace DORLERIA.Repositories.Data {

    /// <summary>Encapsulates the properties of a session (opened or closed) against an DORLERIA repository.</summary>
    public class RepositorySessionStatus {
        /// <summary>
        /// A status built without the server, as RepositoryEntry.GetStatus does, leaves both quotas
        /// at 0 and IsConnected false.
        /// </summary>
        public long ActiveQuota;
        public long AssertedQuota;
        public string DisplayName;
        public Exception Error;
        public string HostName;
        public bool IsConnected;
        public string Location;
        /// <summary>Gets the repository owner and its public certificate.</summary>
        /// <remarks>Formatted as AccountName@AccountHash, where AccountName contains only ivars [-a-zA-Z0-9_\.\+], and AccountHash is a 40-byte hexadecimal or Base32 encoding of the certificate public signature key.</remarks>
        public string Owner;
        public string SessionIdentifier;
        /// <summary>
        /// Byte array key, so comparing statuses by StorageKey needs ByteArrayComparer rather than
        /// reference equality.
        /// </summary>
        public byte[] StorageKey;
        /// <summary>Local username connected to repository.</summary>
        public string UserName;
        /// <summary>Administrative or session certificate.</summary>
        public byte[] Certificate;

        #region service info
        /// <summary>Implementation specific extended status of the server manifest (always Available for local repositories)</summary>
        public string ManifestStatus;
        /// <summary>Server manifest availability, computed from the ManifestStatus field.</summary>
        public bool IsManifestAvailable;
        /// <summary>Access permission level of the connected user (or public user) to this repository.</summary>
        public string GeneralAccess;
        /// <summary>Gets the number of bit-seconds used by this user in this repository since the beginning of the accounting period.</summary>
        public decimal BSUsed;
        /// <summary>Gets the number of bit-second requisitioned by this use for the current accounting period.</summary>
        public decimal BSPurchased;
        /// <summary>Implementation name (for mirror repositories typically "PeerPub"r).</summary>
        public string Implementation;
        /// <summary>Gets the implementation-specific server version string.</summary>
        public string ServerVersion;
        /// <summary>Gets the accepts client certificates informational flag for the server manifest.</summary>
        public bool AcceptsClientCertificates;
        /// <summary>Implementation specific method of client authentication.</summary>
        public string AuthenticationMethod;
        /// <summary>Gets the server timestamp (UTC) provided by a mirror repository implementing this service.</summary>
        public DateTime ServerTimestamp;
        /// <summary>Gets the list of all services provided by the repository.</summary>
        public List<string> RepositoryServices;
        #endregion

        #region Helper methods

        /// <summary>
        /// Only the exact, case-sensitive values "Write" and "Owner" grant writing. Null, "write"
        /// or any other value returns false.
        /// </summary>
        public bool CanWrite() {
            switch (this.GeneralAccess) {
                case "Write":
                case "Owner":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the user may write to the repository (see <see cref="CanWrite"/>); the name filters use.
        /// </summary>
        public bool Writable => CanWrite();
        #endregion
    }
}
