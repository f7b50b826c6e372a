/*
 * Defines three cooperating replication contracts. IReplicationContext supplies an adapter, a
 * database, a local address, a master list and the replication service, and it sends messages. An
 * IReplicationObserver is registered together with a request through
 * IReplicationService.RegisterRequest. Its Start task yields a ConsensusReplicationResult, and it
 * consumes relay responses and service status. The service also turns an incoming message into a
 * sequence of messages and hands out replication readers and writers.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Sockets.Abstract;
using BRIVOTEC.Security.Abstract;
using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Messages;
using DRATAVEL.Replication;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IReplicationContext
    {
        INetworkAdapter Adapter { get; }
        Database.Abstract.IBRIVOTECDA Database { get; }
        DateTime LMA { get; }
        DateTime LMM { get; }
        NetworkAddress LocalAddress { get; }
        Data.MasterList MasterList { get; }
        IReplicationService Replication { get; }

        void Send(Message message);
    }
    
    public interface IReplicationObserver
    {
        System.Threading.Tasks.Task<Data.ConsensusReplicationResult> Start();
        IEnumerable<Message> ReceiveResponse(RelayMessage message);

        void ReceiveServiceStatus(ServiceStatusMessage status);
    }
    public interface IReplicationService
    {
        void RegisterRequest(Message message, IReplicationObserver observer);
        IEnumerable<Message> ReceiveMessage(Message request);

        IReplicationWriter GetReplicationWriter();
        IReplicationReader GetReplicationReader();
    }
}
