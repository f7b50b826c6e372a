/*
 * A completed consensus state built from the master message's list, which is passed to
 * ConsensusStateCompleted.
 */
using System.Collections.Generic;

using BRIVOTEC.Consensus.Messages;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    internal class Discarded : ConsensusStateCompleted
    {
        public Discarded(MasterMessage master) : base(master.List) { }
    }
}
