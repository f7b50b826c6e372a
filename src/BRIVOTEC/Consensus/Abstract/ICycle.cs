/*
 * Internal contract for an identified cycle: its member addresses and candidates, a membership
 * test, and a candidate lookup from a given node at a position.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    interface ICycle
    {
        Candidate[] Candidates { get; }
        CycleIdentifier ID { get; }
        int Length { get; }
        NetworkAddress[] Members { get; }
        bool Contains(NetworkAddress address);

        Candidate GetCandidate(NetworkAddress self, int position);
    }
}
