/*
 * Internal read-only view of one node: address, accepted cycle, routing version, score,
 * congregation state and token.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    interface IStateOfANode
    {
        NetworkAddress Address { get; }
        CycleIdentifier AcceptedCycle { get; }
        long RoutingVersion { get; }
        double Score { get; }
        CongregationState State { get; }
        CongregationToken Token { get; }
    }
}
