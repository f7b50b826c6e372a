/*
 * Keeps the set of endpoint URIs known for one adapter address. It can merge in the endpoints of
 * an AdapterData and convert back into an AdapterData snapshot.
 */
using BRIVOTEC.Network.Physical.Elements;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Services.Resolver
{
    internal class AdapterEntry
    {
        // properties

        public NetworkAddress AdapterAddress { get; }

        public HashSet<string> Endpoints { get; }

        // setup

        public AdapterEntry(NetworkAddress address)
        {
            AdapterAddress = address;
            Endpoints = new HashSet<string>();
        }

        // modification

        public bool AddEndpoint(string uri)
            => Endpoints.Add(uri);

        /// <summary>
        /// Returns true if at least one endpoint in ad was new, while duplicates leave both the set
        /// and the result unchanged. The non-short-circuit |= makes sure every endpoint is added,
        /// even after one has already been found new.
        /// </summary>
        public bool Apply(AdapterData ad)
        {
            var modified = false;

            foreach (var endpoint in ad.PhysicalEndpoints)
                modified |= AddEndpoint(endpoint);

            return modified;
        }

        // conversions

        public AdapterData GetBinding()
        {
            var ad = new AdapterData();

            ad.AdapterAddress = AdapterAddress;
            // ToList makes a separate list, so later additions to Endpoints do not show up in the
            // returned binding. The list order is whatever order the set enumerates in.
            ad.PhysicalEndpoints = Endpoints.ToList();

            return ad;
        }
    }
}
