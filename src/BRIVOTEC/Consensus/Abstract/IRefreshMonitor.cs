/*
 * Contract for tracking which consensus keys need refreshing. Keys are reported as detected, lost,
 * captured with a master list, score and position, or discarded. GetNextConsensusKeysToRefresh
 * yields keys to refresh, and RefreshRate can be adjusted.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Network;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IRefreshMonitor
    {
        double RefreshRate { get; set; }
        void Detected(ConsensusKeySetupData data);
        void Lost(ConsensusKey key);
        void Captured(MasterList ml, double score, int position);
        void Discarded(ConsensusKey key);

        IEnumerable<ConsensusKey> GetNextConsensusKeysToRefresh();

        void LoadingCompleted(NetworkAddress address, RoutingVector routing);
    }
}
