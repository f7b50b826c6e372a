/*
 * Builds subscribe requests with separate key sets to add and to remove, and defines the response,
 * which holds the active keys and one status per anchor key.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class SubscribeRequest
    {
		public StreamKeySet Add;
		public StreamKeySet Remove;

		/// <summary>
		/// Each set is created on first use. Keys are not checked for null or duplicates, so the
		/// same key can appear in both Add and Remove.
		/// </summary>
		public SubscribeRequest WithKeyToAdd(byte[] anchorkey)
        {
			Add = Add ?? new StreamKeySet();
			Add.WithStreamKey(anchorkey);
			return this;
        }
		public SubscribeRequest WithKeyToRemove(byte[] anchorkey)
        {
			Remove = Remove ?? new StreamKeySet();
			Remove.WithStreamKey(anchorkey);
			return this;
		}
		
		public SubscribeRequest()
		{ }
    }

	public class SubscribeResponse
    {
		public StreamKeySet Active;
		public List<SubscriptionStatus> Results;

		public SubscribeResponse()
		{ }
    }

	public class SubscriptionStatus
    {
		public byte[] AnchorKey;
		public SubscriptionDisposition Disposition;

		public SubscriptionStatus()
		{ }
    }
}
