using System;
using System.Collections.Generic;

using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// Describes where a service can be reached; ExpirationTime is not part of the wire form.
    /// </summary>
    public class ServiceEndpointDescriptor
    {
        /// <summary>
        /// The service-address where connections can be made.
        /// </summary>
        public NetworkAddress ServiceAddress;

        /// <summary>
        /// The network-address of the advertising service peer.
        /// </summary>
        public NetworkAddress Origin;

        /// <summary>
        /// One or more communication endpoints where a networking
        /// connection can be made to reach the service.
        /// </summary>
        public List<AdapterData> Bindings;

        /// <summary>
        /// The point in time when the service methadata expires.
        /// </summary>
        public DateTime ExpirationTime;

        public ServiceEndpointDescriptor() : base() { }

        public override string ToString() =>
            "SEP(" + ServiceAddress + ")";
    }
}
