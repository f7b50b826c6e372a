/*
 * Contract for the state tied to one ConsensusKey and owned by an IConsensusNode. It holds expiry,
 * last-modified times, a local score, master lists, reports, routing records, congregation state,
 * tokens and waiting addresses. Insert, congregate, master and report input arrive through the
 * Receive methods. Acquire and Release are the access calls, and Release returns a list of
 * messages.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;
using System;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Consensus.Messages;
using System.Collections.Generic;
using DRATAVEL.Replication;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IDistributedState
    {
        DateTime Expires { get; }
        bool IsExpired { get; }
        ConsensusKey Key { get; }
        DateTime LastModifiedAttachment { get; }
        DateTime LastModifiedLocal { get; }
        DateTime LastModifiedMaster { get; }
        double LocalScore { get; }
        MasterList MasterList { get; }
        /// <summary>
        /// This is the only setter in the interface. Callers can replace the existing master list,
        /// while MasterList stays read-only here.
        /// </summary>
        MasterList MasterListExisting { get; set; }
        IConsensusNode Node { get; }

        ReportCollection Reports { get; }
        RoutingRecord[] Routing { get; }
        CongregationState State { get; }
        CongregationToken[] Tokens { get; }
        NetworkAddress[] Waiters { get; }

        void Acquire();
        void ReceiveInsert(InsertRequest insert);
        void ReceiveCongregate(CongregateMessage congregate);
        void ReceiveMaster(MasterMessage master);
        void ReceiveReport(Report report);
        List<Message> Release();

        bool CheckAvailable(NetworkAddress address);

        CongregationToken GetOwnToken();

        DateTime GetLastModified(NetworkAddress member);

        void UpdateLastModifiedAttachment(DateTime lastrts);
    }
}
