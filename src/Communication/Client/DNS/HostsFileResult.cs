using System.Net;
using System.Net.Sockets;

namespace Communication.Client.DNS {
    /// <summary>
    /// Stores and represents a result of a hosts file query.
    /// </summary>
    /// <remarks>The result was either looked up on the OS or in this emulator's cache.</remarks>
    public class HostsFileResult : IPHostEntry {
        #region Constructors

        /// <summary>
        /// Only this assembly creates results, so WasMapped always reflects an actual lookup.
        /// </summary>
        internal HostsFileResult() {
			
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets a value that indicates whether the host name was found in the hosts file map.
        /// </summary>
        public bool WasMapped { get; internal set; }
        #endregion
    }
}
