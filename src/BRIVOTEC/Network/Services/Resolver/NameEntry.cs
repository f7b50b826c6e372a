/*
 * Maps one service name to the set of adapter addresses that offer it. Add and remove report
 * whether the set changed, so a duplicate add or the removal of an absent address returns false.
 */
using BRIVOTEC.Network.Logical.Data;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Services.Resolver
{
    internal class NameEntry
    {
        // properties

        public string ServiceName { get; }

        /// <summary>
        /// Exposes the live set rather than a copy, so callers see later changes and must not
        /// enumerate it while it is being modified.
        /// </summary>
        public IEnumerable<NetworkAddress> ServiceAddresses => _entries;

        private readonly HashSet<NetworkAddress> _entries;

        // setup

        public NameEntry(string sname)
        {
            ServiceName = sname;
            _entries = new HashSet<NetworkAddress>();
        }

        // modification

        public bool AddService(NetworkAddress address)
        {
            return _entries.Add(address);
        }

        public bool RemoveService(NetworkAddress address)
        {
            return _entries.Remove(address);
        }
    }
}
