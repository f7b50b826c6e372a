/*
 * Contract for a consensus node, extending INetworkNode with its contingent monitor, database, a
 * DistributedStateRepository, instance certificate, manifest and routing vector. Capture and read
 * calls take an IDistributedState, so persistence is driven by each distributed state.
 * PullReplication yields a ConsensusReplicationResult asynchronously, while PushReplication only
 * completes. StateChanged notifies listeners. IsDisabled can be set, while IsReady is read-only.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;
using BRIVOTEC.Consensus.Network;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIVOTEC.Consensus
{
    public interface IConsensusNode : INetworkNode
    {
        IContingentMonitor Contingent { get; }
        ICertificateStore CS { get; }
        IBRIVOTECDA Database { get; }
        DistributedStateRepository DSR { get; }
        int ID { get; }
        Certificate InstanceCertificate { get; }
        bool IsDisabled { get; set; }
        bool IsReady { get; } 
        ContingentManifest Manifest { get; }
        RoutingVector Routing { get; }
        IContingentRoutingTable RT { get; }

        event EventHandler StateChanged;

        void CaptureMasterList(IDistributedState ds);
        IEnumerable<AttachResult> CaptureAttachments(IDistributedState ds, IEnumerable<AttachParameters> attachments);
        IEnumerable<AttachResult> ReadAttachments(IDistributedState ds, QueryParameters query);

        bool UpdateRemoteRoute(NetworkAddress address, RoutingVector routing);

        Task<ConsensusReplicationResult> PullReplication(IDistributedState ds);
        Task PushReplication(IDistributedState ds);
    }
}
