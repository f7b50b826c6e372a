/*
 * Reports a node's network name, key identifier, LNA bytes, consensus role, and its key and node
 * counts.
 */
namespace DRATAVEL.Data
{
	public class NodeStatus
	{
		public string NetworkName;
		public string KeyIdentifier;
		public byte[] LNA;
		public bool IsConsensusNode;
		public long NumberOfKeys;
		public int	NumberOfNodes;

		public NodeStatus()
		{ }
	}
}
