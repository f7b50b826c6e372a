/*
 * Plain mutable record of a member's accepted cycle, pending attachments, existing master list,
 * score, routing and timestamps.
 */
namespace BRIVOTEC.Consensus.Data
{
	using System;

	using DRATAVEL.Data;

	using BRIVOTEC.Network;


    using BRIVOTEC.Consensus.Exceptions;

	public class CongregationToken
	{
		public CycleIdentifier AcceptedCycle;
		public NetworkAddress Address;
		public AttachParameters[] AttachmentsPending;
		public MasterList MasterListExisting;
		public double Score;
		public RoutingVector Routing;
		public DateTime TimeCreated;
		public DateTime LastModified;

		public CongregationToken()
		{
		}
	}
}
