using BRIVOTEC.Consensus.Serialization;

namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// The values of ConsensusReplicationParameters.Action (the replication frame's request actions).
    /// </summary>
    public static class ConsensusReplicationAction
    {
        public const int Pull = (int)ReplicationFrameSerializer.RequestAction.Pull;
        public const int Push = (int)ReplicationFrameSerializer.RequestAction.Push;
    }
}
