/*
 * A congregation state with no members of its own; its constructor only calls the base.
 */
using DRATAVEL;

using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    internal class Initial : CongregationState
    {
        public Initial() : base() { }
    }
}
