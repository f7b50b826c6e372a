/*
 * A state that takes its list from a master message and also keeps that message's LastModified
 * timestamp.
 */
using System;
using System.Collections.Generic;

using BRIVOTEC.Consensus.Messages;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    internal class Secondary : ConsensusStateWithMasterList
    {

        public DateTime LastModified { get; }


        public Secondary(MasterMessage master) : base(master.List)
        {
            LastModified = master.LastModified;
        }
    }
}
