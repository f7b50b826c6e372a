/*
 * Mutable record of one adapter's address, endpoints, software version, network name and locality.
 * Every field keeps its default until set, so PhysicalEndpoints starts null.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Network.Physical.Elements
{
    public class AdapterData
    {
        public NetworkAddress AdapterAddress;
        public List<string> PhysicalEndpoints;
        public int SoftwareVersion;
        public string NetworkName;
        public bool IsLocal;

        public AdapterData()
        {
        }

        public override string ToString() => GetType().Name;
    }
}
