/*
 * Extends the DRATAVEL data-access contract with storage addressed by network address and
 * consensus key. OpenNode returns an int and takes an optional contingent that defaults to null.
 * LoadNode and LoadMasterList hand results to callbacks as well as returning: LoadNode passes key
 * setup data to registerkey, and LoadMasterList passes master lists to registerml. Attachments are
 * captured and read as AttachResult sequences. Synchronize takes two members and a timestamp and
 * returns SynchronizationData.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Network.Services.Resolver;
using BRIVOTEC.Security.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Database.Abstract
{
    /// <summary>
    /// Persistence for nodes, master lists, attachments and synchronization, on top of IDRATAVELDA.
    /// </summary>
    public interface IBRIVOTECDA : DRATAVEL.IDRATAVELDA
    {
        string Tag { get; set; }

        int OpenNode(NetworkAddress affected, string networkname, string keyid, byte[] publickeyencoded, string contingent = null);
        Data.Persistent.ConsensusNodeSetupData LoadNode(NetworkAddress affected, Action<Data.Persistent.ConsensusKeySetupData> registerkey);
        void LoadMasterList(NetworkAddress activemember, ConsensusKey key, Action<MasterList> registerml);
        void CaptureMasterList(NetworkAddress activemember, MasterList masterlist);
        IEnumerable<AttachResult> CaptureAttachments(NetworkAddress affected, ConsensusKey key, DateTime mts, IEnumerable<AttachParameters> attachments);
        SynchronizationData Synchronize(NetworkAddress activemember, NetworkAddress requestingmember, DateTime xts);
        void LooseMasterList(NetworkAddress affected, ConsensusKey key);
        RefreshData ReadRefresh(NetworkAddress affected);
        IEnumerable<AttachResult> ReadAttachments(NetworkAddress affected, ConsensusKey key, QueryParameters parameters);

        /// <summary>
        /// Unlike the other methods, this one is addressed by the raw key bytes rather than a
        /// ConsensusKey.
        /// </summary>
        ConsensusReplicationStatus ReplicationStatus(byte[] consensuskey);
    }
}
