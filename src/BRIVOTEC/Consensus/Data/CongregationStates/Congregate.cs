/*
 * A congregation state type that adds nothing to CongregationState; its constructor only calls the
 * base.
 */
using DRATAVEL;

using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    internal class Congregate : CongregationState
    {
        public Congregate() : base() { }
    }
}
