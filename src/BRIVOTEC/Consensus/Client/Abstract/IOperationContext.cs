/*
 * Internal contract that client operations run against. It exposes the address, the contingent
 * nodes, a processing flag and a QuotaManager. Operations send through Send, choose a node with
 * SelectNode, run actions under Synchronize and report completion with Done.
 */
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Sockets.Abstract;
using System;

namespace BRIVOTEC.Consensus.Client.Abstract
{
    interface IOperationContext
    {
        NetworkAddress Address { get;  }
        NetworkAddress[] ContingentNodes { get; }
        bool IsProcessing { get;  }
        QuotaManager QuotaManager { get; }

        void Synchronize(Action action);

        NetworkAddress SelectNode(params NetworkAddress[] addresses);

        void Send(Operation operation, Message message);
        void Done(Operation operation);
    }
}
