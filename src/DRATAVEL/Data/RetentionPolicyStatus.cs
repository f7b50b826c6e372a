/*
 * Reports a retention policy's owner, storage group and disposition, its BSUsed and BSPurchased
 * amounts, active and asserted byte counts, last collection time, key, and content and attachment
 * counts.
 */
using System;

namespace DRATAVEL.Data
{
	public class RetentionPolicyStatus
	{
		public string PolicyOwner;
		public string StorageGroup;
		public PolicyDisposition Disposition;
		public decimal BSUsed;
		public decimal BSPurchased;
		public long BytesActive;
		public long BytesAsserted;
		public DateTime LastCollected;
		public byte[] PolicyKey;
		public int NumberOfContents;
		public int NumberOfAttachments;


		public RetentionPolicyStatus()
		{ }
	}
}
