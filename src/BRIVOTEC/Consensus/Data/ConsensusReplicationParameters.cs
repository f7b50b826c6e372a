/*
 * Plain record of replication fields: action, key bytes, a time window, a record count and RID.
 */
namespace BRIVOTEC.Consensus.Data
{
	using System;

	using Common;

	public class ConsensusReplicationParameters
	{
		public int Action;
		public byte[] ConsensusKey;
		public DateTime RTSAfter;
		public DateTime RTSBefore;
		public int NumberOfRecords;
		public int RID;
	}
}
