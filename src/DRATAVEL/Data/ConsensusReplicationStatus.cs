/*
 * Records a consensus key and the time it was last modified.
 */
using System;

namespace DRATAVEL.Data
{
	public class ConsensusReplicationStatus
	{
		public byte[] ConsensusKey;
		public DateTime LastModified;

		public ConsensusReplicationStatus()
		{ }
	}
}
