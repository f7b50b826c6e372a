/*
 * A state holding a master list, handed unchanged to its base.
 */
using BRIVOTEC.Consensus.Messages;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    internal class Master : ConsensusStateWithMasterList
    {
        public Master(MasterList ml) : base(ml)
        {
        }
    }
}
