/*
 * Contract for a table that maps network addresses to routing vectors, with a route count and a
 * candidate lookup per consensus key. UpdateRoute returns a bool outcome.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Network.Services.Resolver;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IContingentRoutingTable
    {
        IEnumerable<NetworkAddress> Addresses { get; }
        int NumberOfRoutes { get; }

        bool UpdateRoute(NetworkAddress address, RoutingVector route);

        IEnumerable<Candidate> GetCandidates(ConsensusKey key);
        RoutingVector GetRoute(NetworkAddress address);
    }
}
