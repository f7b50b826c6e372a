/*
 * Wraps a NetworkConsensusNode and a snapshot of an IDistributedState as the IReplicationContext
 * that replication observers use. Adapter, address, replication service and database are read
 * through to the node on each access, while the master list and the three timestamps are copied
 * once in the constructor.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Network;
using System;

namespace BRIVOTEC.Consensus.Replication
{
	class ConsensusReplicationContext : IReplicationContext
	{
		NetworkConsensusNode Node { get; }

		public INetworkAdapter Adapter => this.Node.Adapter;

		public DateTime LML { get; }

		public DateTime LMM { get; }

		public DateTime LMA { get; }

		public NetworkAddress LocalAddress => this.Node.Address;

		public MasterList MasterList { get; }

		public IReplicationService Replication => this.Node.Replication;

		public BRIVOTEC.Consensus.Database.Abstract.IBRIVOTECDA Database => this.Node.Database;

		public ConsensusReplicationContext(NetworkConsensusNode node, IDistributedState ds)
		{
			this.Node = node;
			this.MasterList = ds.MasterList;

			this.LMM = ds.LastModifiedMaster;
			this.LML = ds.LastModifiedLocal;
			this.LMA = ds.LastModifiedAttachment;
		}

		public void Send(BRIVOTEC.Network.Message message)
		{
			// Replies to the sent message are routed to the replication service's ReceiveMessage.
			this.Node.SendToNetwork(message, this.Replication.ReceiveMessage);
		}
	}
}
