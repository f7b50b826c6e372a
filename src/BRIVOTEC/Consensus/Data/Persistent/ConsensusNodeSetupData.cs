/*
 * Holds a single last RTS timestamp for a consensus node's setup.
 */
using System;

using BRIVOTEC.Consensus.Data;


namespace BRIVOTEC.Consensus.Data.Persistent
{
    public class ConsensusNodeSetupData
    {
        public DateTime LastRTS;
    }
}
