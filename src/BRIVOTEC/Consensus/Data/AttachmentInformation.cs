/*
 * Plain record of one attachment read back from storage, with its content and digest.
 */
namespace BRIVOTEC.Consensus.Data
{
	using System;


	public class AttachmentInformation
	{
		public string ContentType;
		public string Index;
		public byte[] Content;
		public DateTime MasterTimestamp;
		public long MasterSequence;
		public int Position;
		public byte[] AttachmentDigest;
	}
}
