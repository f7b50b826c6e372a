/*
 * Returns retention policy statuses and per-item retention results.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class RetentionResponse
	{
		public List<RetentionPolicyStatus> Policies;
		public List<RetentionResult> Results;
		
		public RetentionResponse()
		{ }
	}

	/// <summary>
	/// Ties an item key to its retention entries and to the stream infos for that item.
	/// </summary>
	public class RetentionResult
	{
		public byte[] ItemKey;
		public List<RetentionStatus> Entries;
		public List<RetentionStreamStatus> StreamInfos;

		public RetentionResult()
		{ }
	}
}
