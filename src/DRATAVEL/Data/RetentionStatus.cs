/*
 * Describes one retention entry: policy owner, storage group, both dispositions and start time.
 */
using System;

namespace DRATAVEL.Data
{
	public class RetentionStatus
	{
		public string PolicyOwner;
		public string StorageGroup;
		public PolicyDisposition PolicyDisposition;
		public RetentionDisposition RetentionDisposition;
		public DateTime StartTime;

		/// <summary>
		/// Joins owner and group with a colon, and null parts become empty; for example, a null
		/// owner and group "g" give ":g".
		/// </summary>
		public string PolicyName 
		{ 
			get => PolicyOwner + ":" + StorageGroup; 
		}

		public RetentionStatus() 
		{ }
	}
}
